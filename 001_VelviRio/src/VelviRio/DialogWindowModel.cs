/*
 * Drives a dialog window through its proxy: SystemMenuVisible and DialogResult are forwarded to
 * the proxy with no local copy, while View holds the view model the window presents.
 */
namespace VelviRio
{
    public sealed class DialogWindowModel : WindowModelBase
    {
        #region Private Fields

        private ViewModelBase _view;

        #endregion

        #region Private Properties

        private IDialogWindowProxy DialogWindowProxy
        {
            // Casts the base WindowProxy, so these properties throw InvalidCastException when the
            // model was given a proxy that is not an IDialogWindowProxy.
            get { return (IDialogWindowProxy)WindowProxy; }
        }

        #endregion

        #region Public Properties

        public bool SystemMenuVisible
        {
            get { return DialogWindowProxy.SystemMenuVisible; }
            set { DialogWindowProxy.SystemMenuVisible = value; }
        }

        public bool? DialogResult
        {
            get { return DialogWindowProxy.DialogResult; }
            set { DialogWindowProxy.DialogResult = value; }
        }

        public ViewModelBase View
        {
            get { return _view; }
            set
            {
                if (_view != value)
                {
                    _view = value;
                    OnPropertyChanged("View");
                }
            }
        }

        #endregion
    }
}
