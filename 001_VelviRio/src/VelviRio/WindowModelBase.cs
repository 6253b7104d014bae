/*
 * Base for window models: the constructor gets a proxy for the concrete type from
 * WindowModel.Factory and makes the model its DataContext. Title, Width and Height read and write
 * the proxy directly and raise no PropertyChanged.
 */
using System.ComponentModel;

namespace VelviRio
{
	public abstract class WindowModelBase : INotifyPropertyChanged
	{
		protected readonly IWindowProxy WindowProxy;
		public event PropertyChangedEventHandler PropertyChanged;

		protected WindowModelBase()
		{
			// GetType gives the derived type, such as MainWindowModel, so that type must be
			// registered or this throws ArgumentException. This runs before the derived
			// constructor body.
			this.WindowProxy = WindowModel.Factory.Create(this.GetType());
			this.WindowProxy.DataContext = this;
		}

		[System.Diagnostics.DebuggerStepThrough]
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if (propertyChanged != null)
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public string Title
		{
			get { return this.WindowProxy.Title; }
			set
			{
				this.WindowProxy.Title = value;
			}
		}

		public double Width
		{
			get { return this.WindowProxy.Width; }
			set
			{
				this.WindowProxy.Width = value;
			}
		}

		public double Height
		{
			get { return this.WindowProxy.Height; }
			set
			{
				this.WindowProxy.Height = value;
			}
		}

		public bool? Show()
		{
			return this.WindowProxy.Show();
		}
	}
}
