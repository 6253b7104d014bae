/*
 * Holds the state of a dialog window: system-menu visibility and the dialog result are read and
 * written straight through the window proxy, while the hosted View is stored here and announced
 * with a "View" property-change notification.
 */
using System;

namespace SmartIntego
{
    public sealed class DialogWindowModel : WindowModelBase
    {
        #region private/protected fields
        private ViewModelBase _view;
        #endregion
        #region private/protected properties

        private IDialogWindowProxy DialogWindowProxy
        {
            // The explicit cast throws InvalidCastException if the inherited WindowProxy does not
            // implement IDialogWindowProxy.
            get { return (IDialogWindowProxy)WindowProxy; }
        }

        #endregion
        #region public properties

        public bool SystemMenuVisible
        {
            get { return DialogWindowProxy.SystemMenuVisible; }
            set
            {
                DialogWindowProxy.SystemMenuVisible = value;
            }
        }

        /// <summary>
        /// True if window was or is going to be closed via OK button or false if via Cancel button, null otherwise
        /// </summary>
        public Boolean? DialogResult
        {
            get { return DialogWindowProxy.DialogResult; }
            set
            {
                DialogWindowProxy.DialogResult = value;
            }
        }

        public ViewModelBase View
        {
            get { return _view; }
            set
            {
                // Compares by reference, so assigning the same instance again raises no
                // notification.
                if (ReferenceEquals(_view, value) == false)
                {
                    _view = value;
                    OnPropertyChanged("View");
                }
            }
        }
        #endregion
    }
}
