/*
 * View model for a password prompt dialog. It attaches itself to the window model, sets the title
 * and size, and holds the entered password as a SecureString. The OK command stays disabled until
 * a non-empty password is present. Running it closes the dialog by setting DialogResult to true.
 */
using System;
using System.Security;

namespace SmartIntego
{
    public sealed class PasswordViewModel : ViewModelBase
    {
        private readonly DialogWindowModel _dialogWindow;
        private SecureString _pwd;
        private string _pwdError;

        /// <summary>
        /// Created lazily by OkCommand so the delegates are bound on first use.
        /// </summary>
        private DelegateCommand _okCommand;

        public PasswordViewModel(DialogWindowModel dialogWindow)
        {
            if (dialogWindow == null)
            {
                throw new ArgumentNullException("dialogWindow");
            }
            _dialogWindow = dialogWindow;
            _dialogWindow.View = this;
            _dialogWindow.Title = string.Format(@"{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.EnterPassword);
            _dialogWindow.Height = 135;
            _dialogWindow.Width = 270;
        }

        public SecureString Pwd
        {
            get
            {
                return _pwd;
            }
            set
            {
                // Compares references, not contents, so a new SecureString instance always counts
                // as a change.
                if (!ReferenceEquals(_pwd, value))
                {
                    _pwd = value;
                    // Makes the bound OK button query OnOkCommandCanExecute again, enabling it
                    // once the password is non-empty.
                    OkCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged("Pwd");
                }
            }
        }

        public string PwdError
        {
            get
            {
                return _pwdError;
            }
            set
            {
                if (_pwdError != value)
                {
                    _pwdError = value;
                    // Also stored in Errors under the key "PwdError" before the property change is
                    // raised.
                    Errors["PwdError"] = value;
                    OnPropertyChanged("PwdError");
                }
            }
        }


        public DelegateCommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new DelegateCommand(OnOkCommandExecuted, OnOkCommandCanExecute);
                }
                return _okCommand;
            }
        }
        private bool OnOkCommandCanExecute(object parameter)
        {
            // A null password or one of length zero keeps OK disabled.
            return ((_pwd != null) && (_pwd.Length > 0));
        }
        private void OnOkCommandExecuted(object parameter)
        {
            try
            {
                // Any exception from closing the dialog is logged at Error level and not rethrown.
                _dialogWindow.DialogResult = true;
            }
            catch (Exception ex)
            {
                Logger.Log.Write(Verbosity.Error, ex.ToString());
            }
        }
    }
}
