/*
 * Adds message-box fields to the window proxy: the text, the WPF button set and icon, and a
 * MessageBoxResult for the button chosen.
 */
namespace SmartIntego
{
    using System.Windows;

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
