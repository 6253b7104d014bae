/*
 * View model for the new-project dialog, which validates the typed project name and enables Create
 * only for a usable one. The constructor attaches itself as the dialog's View and sets its title,
 * size and startup flag. Each name change runs validation, which fills the Errors entry and
 * refreshes the command's CanExecute state. Executing Create stores the startup preference and
 * sets the dialog result to true.
 */
namespace VelviRio
{
    using System;

    public sealed class NewProjectViewModel : ViewModelBase
    {
        private readonly DialogWindowModel _dialogWindow;

        private string _projectName;

        private bool _showAtStartup;

        private DelegateCommand _createCommand;

        public NewProjectViewModel(DialogWindowModel dialogWindow)
        {
            if (dialogWindow == null)
            {
                throw new ArgumentNullException(nameof(dialogWindow));
            }

            _dialogWindow = dialogWindow;
            _dialogWindow.View = this;

            // Format slots reorder the parts: the NewProject resource text comes first, then the
            // assembly title, then "V" and the version.
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.NewProject);

            _dialogWindow.Height = 148;
            _dialogWindow.Width = 400;
            ShowAtStartup = Properties.Settings.Default.NewOrOpenProjectDialogAtStartup;
        }

        public string ProjectName
        {
            get
            {
                return _projectName;
            }

            set
            {
                // Validation, command refresh and change notification run only when the value
                // really changes.
                if (_projectName != value)
                {
                    _projectName = value;
                    OnSetProjectName(value);

                    OnPropertyChanged(nameof(ProjectName));
                }
            }
        }

        public bool ShowAtStartup
        {
            get
            {
                return _showAtStartup;
            }

            set
            {
                if (_showAtStartup != value)
                {
                    _showAtStartup = value;

                    OnPropertyChanged(nameof(ShowAtStartup));
                }
            }
        }

        public DelegateCommand CreateCommand
        {
            get
            {
                // Created lazily on first access, so RefreshCommands always has a command to
                // refresh.
                if (_createCommand == null)
                {
                    _createCommand = new DelegateCommand(OnCreateCommandExecuted, OnCreateCommandCanExecute);
                }

                return _createCommand;
            }
        }

        private void OnSetProjectName(string value)
        {
            // An empty name shows no error text, yet Create stays disabled by
            // OnCreateCommandCanExecute; only a non-empty name rejected by IsFileNameValid shows
            // InvalidCharacters.
            Errors[nameof(ProjectName)] = !string.IsNullOrEmpty(value) && !Utilities.IsFileNameValid(value) ? Properties.Resources.InvalidCharacters : null;

            RefreshCommands();
        }

        private void RefreshCommands()
        {
            CreateCommand.RaiseCanExecuteChanged();
        }

        private bool OnCreateCommandCanExecute(object parameter)
        {
            // A whitespace-only name such as "   " is refused by the Trim check even though the
            // name validation sets no error for it.
            return !string.IsNullOrEmpty(_projectName) && _projectName.Trim().Length > 0 && Utilities.IsFileNameValid(_projectName);
        }

        private void OnCreateCommandExecuted(object parameter)
        {
            // The startup preference is written only on Create, so cancelling leaves the stored
            // setting unchanged.
            Properties.Settings.Default.NewOrOpenProjectDialogAtStartup = ShowAtStartup;
            _dialogWindow.DialogResult = true;
        }
    }
}
