using SmartIntego.Properties;

namespace SmartIntego
{
    /// <summary>Represents a group view model.</summary>
    public sealed class GroupViewModel : ViewModelBase
    {
        private int _id = default(int);
        /// <summary>Gets or sets the group Id.</summary>
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        private string _name = default(string);
        /// <summary>Gets or sets the group name.</summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Stores the message under the property name and signals a change on that property, so
        /// anything bound to it can pick up the new error. A null error clears it. Returns true
        /// when an error was set.
        /// </summary>
        internal bool SetError(string propertyName, string error)
        {
            Errors[propertyName] = error;
            OnPropertyChanged(propertyName);
            return error != null; //Return true if 'error' parameter is not null or false othervise.
        }
    }
}
