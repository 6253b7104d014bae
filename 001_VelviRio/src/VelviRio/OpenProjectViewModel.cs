/*
 * View model for an open-project dialog. It installs itself as the dialog's view, sets the title
 * and size, and exposes a project name, a list of names, and a show-at-startup flag read from
 * settings. The Open command is enabled only for a name containing non-whitespace text. Executing
 * it stores the startup flag back into settings and sets the dialog result to true.
 */
using System;
using System.Collections.ObjectModel;

namespace VelviRio
{
	public sealed class OpenProjectViewModel : ViewModelBase
	{
		private readonly DialogWindowModel _dialogWindow;

		private string _projectName;
		private ObservableCollection<string> _projectNames = new ObservableCollection<string>();
		private bool _showAtStartup;

		private DelegateCommand _openCommand;

		public OpenProjectViewModel(DialogWindowModel dialogWindow)
		{
			if (dialogWindow == null) throw new ArgumentNullException("dialogWindow");

			this._dialogWindow = dialogWindow;
			this._dialogWindow.View = this;
			// Placeholder {2} puts the resource text first, followed by the assembly title and "V"
			// plus the version.
			this._dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.OpenProject);
			this._dialogWindow.Height = 148;
			this._dialogWindow.Width = 400;
			this.ShowAtStartup = Properties.Settings.Default.NewOrOpenProjectDialogAtStartup;
		}

		public string ProjectName
		{
			get { return this._projectName; }
			set
			{
				if (this._projectName != value)
				{
					this._projectName = value;
					// Refreshing before notifying lets bound buttons re-query CanExecute for the
					// new name.
					this.RefreshCommands();
					this.OnPropertyChanged("ProjectName");
				}
			}
		}

		public ObservableCollection<string> ProjectNames
		{
			get { return this._projectNames; }
			set
			{
				if (!ReferenceEquals(this._projectNames, value))
				{
					this._projectNames = value;
					this.OnPropertyChanged("ProjectNames");
				}
			}
		}

		public bool ShowAtStartup
		{
			get { return this._showAtStartup; }
			set
			{
				if (this._showAtStartup != value)
				{
					this._showAtStartup = value;
					this.OnPropertyChanged("ShowAtStartup");
				}
			}
		}

		public DelegateCommand OpenCommand
		{
			get
			{
				// Created lazily once, so every caller, including RefreshCommands, works on the
				// same instance.
				if (this._openCommand == null)
					this._openCommand = new DelegateCommand(this.OnOpenCommandExecuted, this.OnOpenCommandCanExecute);
				return this._openCommand;
			}
		}

		private void RefreshCommands()
		{
			this.OpenCommand.RaiseCanExecuteChanged();
		}

		private bool OnOpenCommandCanExecute(object parameter)
		{
			// For example "   " is rejected: it is not empty, but it trims to length 0.
			return !string.IsNullOrEmpty(this._projectName) && this._projectName.Trim().Length > 0;
		}

		private void OnOpenCommandExecuted(object parameter)
		{
			Properties.Settings.Default.NewOrOpenProjectDialogAtStartup = this.ShowAtStartup;
			// Only the startup flag is written here; the chosen name stays in ProjectName.
			this._dialogWindow.DialogResult = true;
		}
	}
}
