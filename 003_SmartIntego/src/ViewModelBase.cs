using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// Provides basic INotifyPropertyChanged and IDataErrorInfo implementations. 
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Occurs when a property changes value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the 'PropertyChanged' event on PropertyChanged subscribers.         
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        [DebuggerStepThrough]
        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A collection containing all property validation errors.
        /// </summary>
        protected readonly Dictionary<string, string> Errors = new Dictionary<string, string>();

        /// <summary>
        /// 'Error' is used to implement the IDataErrorInfo interface. 
        /// This property provides a presentation, if any, of all the validation errors for this object.
        /// Returns null if no validation errors.
        /// </summary>
        public string Error
        {
            get
            {
                // Entries with a null or empty message are skipped, so storing "" for a property
                // clears it from this summary. With no errors the result is an empty string. Each
                // error is one line: Key="message".
                StringBuilder sb = new StringBuilder();

                foreach (var entry in Errors)
                {
                    if (!string.IsNullOrEmpty(entry.Value))
                    {
                        sb.AppendFormat("{0}=\"{1}\"\r\n", entry.Key, entry.Value);
                    }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// 'this[string]' is used to implement the IDataErrorInfo interface.
        /// This property provides validation error details for the specified property.
        /// Returns null if no validation errors.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>Validation error for the specified property.</returns>
        public string this[string propertyName]
        {
            get
            {
                // The dictionary indexer would throw on a null or unknown key. An empty string is
                // returned instead, which binding treats as no error.
                if (propertyName == null || !Errors.ContainsKey(propertyName))
                {
                    return string.Empty;
                }

                // Returns whatever is stored, including null or "" for a cleared entry.
                return Errors[propertyName];
            }
        }
    }
}
