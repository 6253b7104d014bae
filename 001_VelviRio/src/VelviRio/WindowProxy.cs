/*
 * Wraps a WPF Window behind IWindowProxy, forwarding data context, title and size. Any window
 * other than the application's main window gets that main window as its owner.
 */
using System;
using System.Windows;

namespace VelviRio
{
	public class WindowProxy : IWindowProxy
	{
		protected readonly Window Window;

		public WindowProxy(Window window)
		{
			if (window == null) throw new ArgumentNullException("window");
			this.Window = window;
			var current = Application.Current;
			if (current != null)
			{
				var appMainWindow = current.MainWindow;
				// The main window itself is left without an owner, since a window cannot own
				// itself.
				if (!Equals(window, appMainWindow))
					this.Window.Owner = appMainWindow;
			}
		}

		public object Source { get { return this.Window; } }

		public object DataContext
		{
			get { return this.Window.DataContext; }
			set { this.Window.DataContext = value; }
		}

		public string Title
		{
			get { return this.Window.Title; }
			set { this.Window.Title = value; }
		}

		public double Width
		{
			get { return this.Window.Width; }
			set { this.Window.Width = value; }
		}

		public double Height
		{
			get { return this.Window.Height; }
			set { this.Window.Height = value; }
		}

		public bool? Show()
		{
			this.Window.Show();
			// Window.Show is modeless and returns at once, so there is no dialog result to report
			// and null is returned.
			return null;
		}
	}
}
