/*
 * Adds message text, a WPF button set, an icon and a settable message-box result to IWindowProxy.
 */
using System.Windows;


namespace SmartIntego
{
	public interface IMessageWindowProxy : IWindowProxy
	{
		string Message
		{
			get;
			set;
		}

		MessageBoxButton MessageBoxButton
		{
			get;
			set;
		}

		MessageBoxImage MessageBoxImage
		{
			get;
			set;
		}

		MessageBoxResult MessageBoxResult
		{
			get;
			set;
		}
	}
}
