/*
 * Exposes a message box's text, buttons, image and default result by forwarding each property to
 * the window's IMessageWindowProxy. The model keeps no copies, so the values live only in the
 * proxy.
 */
using System.Windows;

namespace VelviRio
{
    public sealed class MessageWindowModel : WindowModelBase
    {
        private IMessageWindowProxy MessageWindowProxy
        {
            // The cast throws InvalidCastException when the base WindowProxy is not an
            // IMessageWindowProxy, so every property here depends on the proxy type.
            get { return (IMessageWindowProxy)WindowProxy; }
        }

        public string Message
        {
            get
            {
                return MessageWindowProxy.Message;
            }

            set
            {
                MessageWindowProxy.Message = value;
            }
        }

        public MessageBoxButton MessageBoxButton
        {
            get
            {
                return MessageWindowProxy.MessageBoxButton;
            }

            set
            {
                MessageWindowProxy.MessageBoxButton = value;
            }
        }

        public MessageBoxImage MessageBoxImage
        {
            get
            {
                return MessageWindowProxy.MessageBoxImage;
            }

            set
            {
                MessageWindowProxy.MessageBoxImage = value;
            }
        }

        public MessageBoxResult MessageBoxResult
        {
            get
            {
                return MessageWindowProxy.MessageBoxResult;
            }

            set
            {
                MessageWindowProxy.MessageBoxResult = value;
            }
        }
    }
}
