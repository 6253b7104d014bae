/*
 * Exposes a message dialog's text, button set, icon and result as properties that are not stored
 * here: every get and set reads or writes straight through to the base class's WindowProxy, cast
 * to IMessageWindowProxy.
 */
using System;
using System.Windows;

namespace SmartIntego
{
    public sealed class MessageWindowModel : WindowModelBase
    {
        /// <summary>
        /// The cast runs on every property access, so a WindowProxy that is not an
        /// IMessageWindowProxy throws InvalidCastException, and a null WindowProxy makes every
        /// property throw NullReferenceException.
        /// </summary>
        private IMessageWindowProxy MessageWindowProxy
        {
            get { return (IMessageWindowProxy)WindowProxy; }
        }

        public String Message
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
