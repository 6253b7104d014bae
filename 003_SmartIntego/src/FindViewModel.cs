/*
 * Drives the find dialog for the navigation tree. The constructor binds itself as the dialog's
 * view and sizes it. Edits to Text re-evaluate whether the find command is enabled. Executing the
 * command passes the text and the three option flags to SelectFirstNode on the main window's left
 * panel. A match sets the dialog result; a miss leaves the dialog open and shows an info message.
 */
using System;

namespace SmartIntego
{
    /// <summary>
    /// The find dialog: searches the lock names of the offline tree and selects the first match.
    /// </summary>
    public sealed class FindViewModel : ViewModelBase
    {
        private readonly DialogWindowModel _dialogWindow;
        private readonly MainWindowModel _mainWindow;
        private string _text;
        private DelegateCommand _findCommand;

        public FindViewModel(DialogWindowModel dialogWindow, MainWindowModel mainWindow)
        {
            _dialogWindow = dialogWindow ?? throw new ArgumentNullException(nameof(dialogWindow));
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));

            _dialogWindow.View = this;
            // Placeholder {2} puts the dialog name first, followed by the program title and its
            // version.
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.FindNode);
            _dialogWindow.Height = 200;
            _dialogWindow.Width = 400;
        }

        public string Text
        {
            get { return _text; }
            set
            {
                // Only a real change refreshes the command, so the button's enabled state tracks
                // whether Text is empty.
                if (_text != value)
                {
                    _text = value;
                    FindCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        public bool IsMatchCase { get; set; }

        public bool IsMatchWholeWord { get; set; }

        public bool IsSearchUp { get; set; }

        /// <summary>
        /// Created on first use so the Text setter can raise CanExecuteChanged on it; an empty or
        /// null Text disables finding.
        /// </summary>
        public DelegateCommand FindCommand => _findCommand ?? (_findCommand = new DelegateCommand(OnFindCommandExecuted, x => !string.IsNullOrEmpty(Text)));

        /// <summary>
        /// Closes the dialog on a match; otherwise says that the text was not found.
        /// </summary>
        private void OnFindCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Find node \"{0}\"", Text);

            // A true result means a node was found and selected.
            if (_mainWindow.View.LeftPanelView2.SelectFirstNode(Text, IsMatchCase, IsMatchWholeWord, IsSearchUp))
            {
                _dialogWindow.DialogResult = true;
                return;
            }

            // The message gets a dialog of its own, so the find dialog stays open for another try.
            var messageWindow = new DialogWindowModel();
            new MessageViewModel(messageWindow) { MessageType = MessageType.Info, Message = Properties.Resources.TextNotFound };
            messageWindow.Show();
        }
    }
}
