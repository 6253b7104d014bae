/*
 * Base for view models: it raises PropertyChanged and answers IDataErrorInfo from the protected
 * Errors map of property names to messages, which subclasses fill.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

// ReSharper disable once CheckNamespace
namespace VelviRio
{
	public abstract class ViewModelBase : INotifyPropertyChanged, IDataErrorInfo
	{
		protected readonly Dictionary<string, string> Errors = new Dictionary<string, string>();
		public event PropertyChangedEventHandler PropertyChanged;

		[DebuggerStepThrough]
		protected void OnPropertyChanged(string propertyName)
		{
			// Copying the handler to a local first means an unsubscribe on another thread between
			// the check and the call cannot lead to a call through null.
			PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if (propertyChanged != null)
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		
		public string Error
		{
			get
			{
				StringBuilder builder = new StringBuilder();
				foreach (var item in this.Errors)
				{
					// Entries with empty messages are skipped, and each remaining error becomes
					// name="message" on its own line. With no errors the result is an empty
					// string.
					if (!string.IsNullOrEmpty(item.Value))
						builder.AppendFormat("{0}=\"{1}\"\r\n", item.Key, item.Value);
				}

				return builder.ToString();
			}
		}

		public string this[string propertyName]
		{
			get
			{
				// A null or unknown name returns an empty string, which bindings treat as no
				// error.
				if (propertyName == null || !this.Errors.ContainsKey(propertyName))
					return string.Empty;

				return this.Errors[propertyName];
			}
		}


		protected ViewModelBase()
		{
		}
	}
}
