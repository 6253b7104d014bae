namespace SmartIntego
{
    #region namespaces
    using System;
    using System.Security;
    #endregion

    /// <summary>
    /// Open project dialog view model
    /// </summary>
    public sealed class OpenProjectViewModel : ViewModelBase
    {
        #region constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenProjectViewModel"/> class.
        /// </summary>
        /// <param name="dialogWindow">dialog window model instance</param>
        /// <exception cref="System.ArgumentNullException">null parameter</exception>
        public OpenProjectViewModel(DialogWindowModel dialogWindow)
        {
            // The constructor writes to the dialog window straight away, so it cannot be null.
            if (dialogWindow == null)
            {
                throw new ArgumentNullException("dialogWindow");
            }

            this._dialogWindow = dialogWindow;
            // The dialog window shows this model as its content.
            this._dialogWindow.View = this;

            // set the dialog box title
            this._dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.OpenProject);

            // size the dialog box for a minimum
            this._dialogWindow.Height = 195;
            // These are the minimum dimensions for the password form.
            this._dialogWindow.Width = 400;

            // Both options start from the saved user settings and are written back only when Open
            // executes.
            this.ShowAtStartup = SmartIntego.Properties.Settings.Default.NewOrOpenProjectDialogAtStartup;
            this.IsLaunchWnm = SmartIntego.Properties.Settings.Default.IsLaunchWnm;
        }
        #endregion

        #region properties

        /// <summary>
        /// Gets or sets selected Workflow
        /// </summary>
        public int SelectedWorkflow
        {
            get => this._selectedWorkflow;
            set
            {
                // The workflow hook runs on every assignment, even with an unchanged value, so the
                // enabled state can be recomputed by reassigning it.
                this._selectedWorkflow = value;
                this.OnSetSelectedWorkflow(value);
                this.OnPropertyChanged(nameof(this.SelectedWorkflow));
            }
        }

        /// <summary>
        /// Gets or sets Project Name
        /// </summary>
        public string ProjectName
        {
            get
            {
                return this._projectName;
            }

            set
            {
                // Refresh and notify only on an actual change, so repeated bindings do not
                // re-raise CanExecuteChanged.
                if (this._projectName != value)
                {
                    this._projectName = value;

                    this.RefreshCommands();

                    this.OnPropertyChanged(nameof(this.ProjectName));

                    this.OnPropertyChanged(nameof(this.ProjectNameTitle));
                }
            }
        }

        /// <summary>
        /// Gets Project Name title text
        /// </summary>
        public string ProjectNameTitle => this._projectName + (this.IsProjectTemplate ? " [Template]" : string.Empty);

        /// <summary>
        /// Gets or sets Project Pwd
        /// </summary>
        public SecureString ProjectPwd
        {
            get
            {
                return this._projectPwd;
            }

            set
            {
                // This compares references, so editing the same SecureString in place does not
                // refresh the command. Only assigning a different instance does.
                if (this._projectPwd != value)
                {
                    this._projectPwd = value;

                    // validate form
                    this.RefreshCommands();

                    this.OnPropertyChanged(nameof(this.ProjectPwd));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the project is a project template
        /// </summary>
        public bool IsProjectTemplate
        {
            get => this._isProjectTemplate;
            set
            {
                // This raises no change notification, and clearing the flag leaves the launch
                // values as they are.
                this._isProjectTemplate = value;
                this.OnSetIsProjectTemplate(value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to launch the WaveNet Manager
        /// </summary>
        public bool IsLaunchWnm
        {
            get => this._isLaunchWnm;
            set
            {
                if (this._isLaunchWnm != value)
                {
                    this._isLaunchWnm = value;

                    this.OnPropertyChanged(nameof(this.IsLaunchWnm));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether launching the WaveNet Manager is available
        /// </summary>
        public bool IsLaunchWnmEnabled
        {
            get => this._isLaunchWnmEnabled;
            set
            {
                if (this._isLaunchWnmEnabled != value)
                {
                    this._isLaunchWnmEnabled = value;

                    this.OnPropertyChanged(nameof(this.IsLaunchWnmEnabled));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to load the dialog window at startup
        /// </summary>
        public bool ShowAtStartup
        {
            get => this._showAtStartup;
            set
            {
                if (this._showAtStartup != value)
                {
                    this._showAtStartup = value;

                    this.OnPropertyChanged(nameof(this.ShowAtStartup));
                }
            }
        }
        #endregion

        #region commands
        /// <summary>
        /// Gets Open Project button command
        /// </summary>
        public DelegateCommand OpenCommand
        {
            get
            {
                if (this._openCommand == null)
                {
                    // Created on first access, so RefreshCommands can raise CanExecuteChanged
                    // before the view has bound the command. Open is allowed only with a non-empty
                    // password.
                    this._openCommand = new DelegateCommand(this.OnOpenCommandExecuted, this.OnOpenCommandCanExecute);
                }

                return this._openCommand;
            }
        }

        /// <summary>
        /// method to handle CanExecute event
        /// </summary>
        /// <param name="parameter">no parameter</param>
        /// <returns> true or false</returns>
        private bool OnOpenCommandCanExecute(object parameter) => this._projectPwd != null && this._projectPwd.Length > 0;

        /// <summary>
        /// method to handle Open button Executed event
        /// </summary>
        /// <param name="parameter">no parameter</param>
        private void OnOpenCommandExecuted(object parameter)
        {
            // save properties
            SmartIntego.Properties.Settings.Default.NewOrOpenProjectDialogAtStartup = this.ShowAtStartup;

            // For a template the launch flag may have been forced off, so it is not saved over the
            // user's stored preference.
            if (!this.IsProjectTemplate)
            {
                SmartIntego.Properties.Settings.Default.IsLaunchWnm = this.IsLaunchWnm;
            }

            // close dialog window
            this._dialogWindow.DialogResult = true;
        }
        #endregion

        #region methods

        /// <summary>
        /// method to refresh commands
        /// </summary>
        private void RefreshCommands()
        {
            // Open command
            this.OpenCommand.RaiseCanExecuteChanged();
        }

        private void OnSetSelectedWorkflow(int value)
        {
            // Launching is offered only for workflow 0 on a non-template project. It is
            // re-evaluated only when the workflow is set, so setting IsProjectTemplate to true
            // first disables it here.
            this.IsLaunchWnmEnabled = value == 0 && !this.IsProjectTemplate;
        }

        /// <summary>
        /// method to set Is project a template
        /// </summary>
        /// <param name="value">whether the project is a project template</param>
        private void OnSetIsProjectTemplate(bool value)
        {
            // A template at workflow 0 forces launching off and disables the choice. Setting the
            // flag back to false does not re-enable it; only setting SelectedWorkflow again does.
            if (this.SelectedWorkflow == 0 && value)
            {
                this.IsLaunchWnm = false;
                this.IsLaunchWnmEnabled = false;
            }
        }
        #endregion

        #region private members

        /// <summary>
        /// dialog window model
        /// </summary>
        private readonly DialogWindowModel _dialogWindow;

        /// <summary>
        /// Selected Workflow
        /// </summary>
        private int _selectedWorkflow;

        /// <summary>
        /// project name
        /// </summary>
        private string _projectName;

        /// <summary>
        /// project password
        /// </summary>
        private SecureString _projectPwd;

        /// <summary>
        /// is project an project template
        /// </summary>
        private bool _isProjectTemplate;

        private bool _isLaunchWnm;
        private bool _isLaunchWnmEnabled;

        /// <summary>
        /// show dialog window on program startup
        /// </summary>
        private bool _showAtStartup;

        /// <summary>
        /// open button delegate command
        /// </summary>
        private DelegateCommand _openCommand;
        #endregion
    }
}
