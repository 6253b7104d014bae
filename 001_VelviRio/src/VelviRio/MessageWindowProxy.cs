/*
 * Shows a standard WPF MessageBox in place of a window, holding the title, message, buttons, image
 * and default result as plain properties until Show is called. Size and Source have no meaning for
 * a message box and throw NotSupportedException.
 */
using System;
using System.Linq;
using System.Windows;

namespace VelviRio
{
    public sealed class MessageWindowProxy : IMessageWindowProxy
    {

        #region Public Properties
        public object Source
        {
            get { throw new NotSupportedException(); }
        }

        public object DataContext { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public MessageBoxButton MessageBoxButton { get; set; }

        public MessageBoxImage MessageBoxImage { get; set; }

        /// <summary>
        /// Passed to MessageBox.Show as the default result. It never receives the button the user
        /// picked; Show returns that instead.
        /// </summary>
        public MessageBoxResult MessageBoxResult { get; set; }

        public double Width
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public double Height
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region Public Methods
        public bool? Show()
        {
            var result =
                MessageBox.Show(
                    Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive) ?? Application.Current.MainWindow,
                    Message,
                    Title,
                    MessageBoxButton,
                    MessageBoxImage,
                    MessageBoxResult);

            // Results map to a nullable bool: OK and Yes give true, No gives false, and Cancel or
            // None give null.
            if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
            {
                return true;
            }
            
            if (result == MessageBoxResult.No)
            {
                return false;
            }

            return null;
        }

        #endregion
    }
}
