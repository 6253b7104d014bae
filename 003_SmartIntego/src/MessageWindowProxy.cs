/*
 * Shows a standard WPF message box built from the settable Title, Message, button, icon and
 * default-result properties, and turns the clicked button into a nullable Boolean. Source, Width
 * and Height are not supported and throw.
 */
using System;
using System.Linq;
using System.Windows;

namespace SmartIntego
{
	public sealed class MessageWindowProxy : IMessageWindowProxy
	{
		public Object Source => throw new NotSupportedException();

		public Object DataContext { get; set; }

		public String Title { get; set; }

		public String Message { get; set; }

		public MessageBoxButton MessageBoxButton { get; set; }

		public MessageBoxImage MessageBoxImage { get; set; }

		public MessageBoxResult MessageBoxResult { get; set; }

		public Double Width { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		public Double Height { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		public Boolean? Show()
		{
			// The owner is the one active window, or the main window if none is active;
			// SingleOrDefault throws if more than one window reports IsActive.
			var result = MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive) ?? Application.Current.MainWindow, Message, Title, MessageBoxButton, MessageBoxImage, MessageBoxResult);
			// OK and Yes map to true, No to false, and Cancel or None (box closed) to null.
			if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
				return true;
			else if (result == MessageBoxResult.No)
				return false;
			else
				return null;
		}
	}
}
