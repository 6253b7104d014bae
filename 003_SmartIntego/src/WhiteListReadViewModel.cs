/*
 * View model for a small read-white-list dialog. It attaches itself to the given dialog window,
 * sets the window's title and fixed size, and exposes a Uid text property with change
 * notification. Its Add command is always enabled and closes the dialog with a true result, so the
 * caller reads Uid afterwards.
 */
using System;

namespace SmartIntego
{
    public sealed class WhiteListReadViewModel : ViewModelBase
    {
        private readonly DialogWindowModel _dialogWindow;

        private string _uid;
        private DelegateCommand _addCommand;

        #region Construction

        /// <summary>初始化 <see cref="WhiteListReadViewModel"/> 類別的新執行個體。</summary>
        public WhiteListReadViewModel(DialogWindowModel dialogWindow)
        {
            if (dialogWindow == null) throw new ArgumentNullException(nameof(dialogWindow));

            _dialogWindow = dialogWindow;
            // Registering itself as the dialog's View must happen here, before the caller shows
            // the dialog.
            _dialogWindow.View = this;
            // The title reads "<read-white-list text> - <assembly title> V<version>".
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                Utilities.GetAssemblyVersion(), Properties.Resources.ReadWhiteList);
            _dialogWindow.Height = 135;
            _dialogWindow.Width = 270;
        }

        #endregion

        #region Properties

        public string Uid
        {
            get { return _uid; }
            set
            {
                // A notification is raised only on a real change. The value is not checked, so
                // null or empty is accepted.
                if (_uid != value)
                {
                    _uid = value;
                    OnPropertyChanged("Uid");
                }
            }
        }

        public DelegateCommand AddCommand
        {
            get
            {
                // Created on first access and then reused, so bindings always see the same command
                // instance.
                if (_addCommand == null)
                    _addCommand = new DelegateCommand(OnAddCommandExecuted, OnAddCommandCanExecute);

                return _addCommand;
            }
        }

        #endregion

        #region Methods

        private bool OnAddCommandCanExecute(object parameter)
        {
            // Always executable, even when Uid is empty.
            return true;
        }

        private void OnAddCommandExecuted(object parameter)
        {
            // Setting DialogResult to true is the only outcome this view model produces. Reading
            // Uid is left to the code that opened the dialog.
            _dialogWindow.DialogResult = true;
        }

        #endregion
    }
}
