/*
 * Turns a DialogWindowModel into the read-lock dialog. The constructor makes itself the window's
 * view and sets the title and a fixed size, and the caller then fills the lock fields before
 * showing it. Both CanExecute predicates test Id, so for any Id exactly one of Locate and Reset is
 * enabled. Close has no predicate and always gives false.
 */
using System;

namespace SmartIntego
{
    /// <summary>
    /// The dialog that shows a lock read through a programming device. Locate (a lock of the project,
    /// Id != 0) and Reset (an unknown lock, Id 0) close it with true; IsResetCommandExecuted tells
    /// them apart.
    /// </summary>
    public sealed class LockReadViewModel : ViewModelBase
    {
        private readonly DialogWindowModel _dialogWindow;
        private DelegateCommand _locateCommand;
        private DelegateCommand _closeCommand;
        private DelegateCommand _resetCommand;

        /// <summary>
        /// Stays false unless Reset ran. It is set before DialogResult, so a caller that reads it
        /// after the dialog closes sees the Reset choice.
        /// </summary>
        public bool IsResetCommandExecuted;

        public LockReadViewModel(DialogWindowModel dialogWindow, MainWindowModel mainWindow)
        {
            _dialogWindow = dialogWindow ?? throw new ArgumentNullException(nameof(dialogWindow));
            if (mainWindow == null) throw new ArgumentNullException(nameof(mainWindow));
            _dialogWindow.View = this;
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                Utilities.GetAssemblyVersion(), Properties.Resources.ReadUnknownLock);
            _dialogWindow.Height = 395;
            _dialogWindow.Width = 528;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public int WnAddress { get; set; }

        public string DeviceAddress { get; set; }

        public string ChipId { get; set; }

        public string Version { get; set; }

        public int Sid { get; set; }

        public int Lid { get; set; }

        public int Phi { get; set; }

        public DelegateCommand LocateCommand
        {
            // Enabled only for a nonzero Id. For example, Id 5 enables Locate and disables Reset,
            // while Id 0 does the reverse.
            get { return _locateCommand ?? (_locateCommand = new DelegateCommand(x => _dialogWindow.DialogResult = true, x => Id != 0)); }
        }

        public DelegateCommand CloseCommand
        {
            get { return _closeCommand ?? (_closeCommand = new DelegateCommand(x => _dialogWindow.DialogResult = false)); }
        }

        public DelegateCommand ResetCommand
        {
            get { return _resetCommand ?? (_resetCommand = new DelegateCommand(OnResetCommandExecuted, x => Id == 0)); }
        }

        private void OnResetCommandExecuted(object parameter)
        {
            IsResetCommandExecuted = true;
            _dialogWindow.DialogResult = true;
        }
    }
}
