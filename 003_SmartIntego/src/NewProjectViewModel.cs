/*
 * Backs the new-project dialog. The constructor takes over the given dialog window model, sets its
 * title and size, and loads two options from the application settings. Each of the six password
 * properties calls OnSetPwd whenever it changes, and OnSetPwd recomputes every password error
 * message at once. The name, template and password setters all end by refreshing CreateCommand, so
 * its enablement is re-evaluated from the current state. Executing the command writes two options
 * back to the settings and sets the dialog result to true.
 */
using System;
using System.Security;
using SmartIntego.Properties;

namespace SmartIntego
{
    public sealed class NewProjectViewModel : ViewModelBase
    {
        #region Fields

        private readonly DialogWindowModel _dialogWindow;

        /// <summary>
        /// Workflow index; only 0 enables the launch option (see OnSetSelectedWorkflow).
        /// </summary>
        private int _selectedWorkflow;

        private string _projectName;
        private SecureString _projectPwd;
        private SecureString _projectPwdConfirm;
        private SecureString _spwd;
        private SecureString _spwdConfirm;

        private bool _isProjectTemplateEnabled;
        private bool _isProjectTemplate;

        private bool _isLaunchWnmEnabled;
        private bool _isLaunchWnm;

        private string _pwdHint;
        private bool _showAtStartup;

        #endregion

        #region Constructors

        public NewProjectViewModel(DialogWindowModel dialogWindow)
        {
            // Validate parameters
            if (dialogWindow == null)
                throw new ArgumentNullException("dialogWindow");

            _dialogWindow = dialogWindow;
            _dialogWindow.View = this;
            // The placeholders are out of order, so the resource text comes first, followed by the
            // assembly title and then "V" with the version.
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Resources.NewProject);
            _dialogWindow.Height = 445;
            _dialogWindow.Width = 420;

            ShowAtStartup = Settings.Default.NewOrOpenProjectDialogAtStartup;
            IsLaunchWnm = Settings.Default.IsLaunchWnm;
        }

        #endregion

        #region Properties

        public int SelectedWorkflow
        {
            get { return _selectedWorkflow; }
            // There is no equality check here, so assigning the same value still reruns
            // OnSetSelectedWorkflow and raises the change notification.
            set
            {
                _selectedWorkflow = value;
                OnSetSelectedWorkflow(value);
                OnPropertyChanged("SelectedWorkflow");
            }
        }

        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                if (_projectName != value)
                {
                    _projectName = value;
                    OnSetProjectName(value);
                    OnPropertyChanged("ProjectName");
                }
            }
        }

        public SecureString ProjectPwd
        {
            get { return _projectPwd; }
            // The comparison is by reference, not by content, so any newly assigned SecureString
            // triggers revalidation even if it holds the same characters.
            set
            {
                if (_projectPwd != value)
                {
                    _projectPwd = value;
                    OnSetPwd();
                    OnPropertyChanged("ProjectPwd");
                }
            }
        }

        public SecureString ProjectPwdConfirm
        {
            get { return _projectPwdConfirm; }
            set
            {
                if (_projectPwdConfirm != value)
                {
                    _projectPwdConfirm = value;
                    OnSetPwd();
                    OnPropertyChanged("ProjectPwdConfirm");
                }
            }
        }

        public SecureString Spwd
        {
            get { return _spwd; }
            set
            {
                if (_spwd != value)
                {
                    _spwd = value;
                    OnSetPwd();
                    OnPropertyChanged("Spwd");
                }
            }
        }

        public SecureString SpwdConfirm
        {
            get { return _spwdConfirm; }
            set
            {
                if (_spwdConfirm != value)
                {
                    _spwdConfirm = value;
                    OnSetPwd();
                    OnPropertyChanged("SpwdConfirm");
                }
            }
        }

        public bool IsProjectTemplateEnabled
        {
            get { return _isProjectTemplateEnabled; }
            set
            {
                if (_isProjectTemplateEnabled != value)
                {
                    _isProjectTemplateEnabled = value;
                    OnPropertyChanged("IsProjectTemplateEnabled");
                }
            }
        }

        public bool IsProjectTemplate
        {
            get { return _isProjectTemplate; }
            set
            {
                if (_isProjectTemplate != value)
                {
                    _isProjectTemplate = value;
                    OnSetIsProjectTemplate(value);
                    OnPropertyChanged("IsProjectTemplate");
                }
            }
        }

        public bool IsLaunchWnmEnabled
        {
            get { return _isLaunchWnmEnabled; }
            set
            {
                if (_isLaunchWnmEnabled != value)
                {
                    _isLaunchWnmEnabled = value;
                    OnPropertyChanged("IsLaunchWnmEnabled");
                }
            }
        }

        public bool IsLaunchWnm
        {
            get { return _isLaunchWnm; }
            set
            {
                if (_isLaunchWnm != value)
                {
                    _isLaunchWnm = value;
                    OnPropertyChanged("IsLaunchWnm");
                }
            }
        }

        public string PwdHint
        {
            get { return _pwdHint; }
            set
            {
                if (_pwdHint != value)
                {
                    _pwdHint = value;
                    OnPropertyChanged("PwdHint");
                }
            }
        }

        public bool ShowAtStartup
        {
            get { return _showAtStartup; }
            set
            {
                if (_showAtStartup != value)
                {
                    _showAtStartup = value;
                    OnPropertyChanged("ShowAtStartup");
                }
            }
        }

        #endregion

        #region Command

        private DelegateCommand _createCommand;
        /// <summary>
        /// Created on first access, so every caller shares one command instance, which
        /// RefreshCommands then notifies.
        /// </summary>
        public DelegateCommand CreateCommand
        {
            get
            {
                if (_createCommand == null)
                    _createCommand = new DelegateCommand(OnCreateCommandExecuted, OnCreateCommandCanExecute);

                return _createCommand;
            }
        }

        #endregion

        #region Errors

        private string _pwdError1;
        /// <summary>
        /// Shown for the project password: either too short, or equal to the online or the offline
        /// system password. Each error setter also copies its text into Errors under its own
        /// property name.
        /// </summary>
        public string PwdError1
        {
            get { return _pwdError1; }
            set
            {
                if (_pwdError1 != value)
                {
                    _pwdError1 = value;
                    Errors["PwdError1"] = value;
                    OnPropertyChanged("PwdError1");
                }
            }
        }

        private string _pwdError2;
        /// <summary>
        /// Shown when the project password and its confirmation differ.
        /// </summary>
        public string PwdError2
        {
            get { return _pwdError2; }
            set
            {
                if (_pwdError2 != value)
                {
                    _pwdError2 = value;
                    Errors["PwdError2"] = value;
                    OnPropertyChanged("PwdError2");
                }
            }
        }

        private string _pwdError3;
        /// <summary>
        /// Shown for the online system password: either too short, or equal to the project
        /// password.
        /// </summary>
        public string PwdError3
        {
            get { return _pwdError3; }
            set
            {
                if (_pwdError3 != value)
                {
                    _pwdError3 = value;
                    Errors["PwdError3"] = value;
                    OnPropertyChanged("PwdError3");
                }
            }
        }

        private string _pwdError4;
        /// <summary>
        /// Shown when the online system password and its confirmation differ.
        /// </summary>
        public string PwdError4
        {
            get { return _pwdError4; }
            set
            {
                if (_pwdError4 != value)
                {
                    _pwdError4 = value;
                    Errors["PwdError4"] = value;
                    OnPropertyChanged("PwdError4");
                }
            }
        }

        #endregion

        #region Methods

        private void RefreshCommands()
        {
            // Makes bound controls query OnCreateCommandCanExecute again, because the command
            // cannot detect field changes on its own.
            CreateCommand.RaiseCanExecuteChanged();
        }

        private void OnSetSelectedWorkflow(int value)
        {
            // Any workflow other than 0 disables the launch option, but leaves the current
            // IsLaunchWnm value unchanged.
            IsLaunchWnmEnabled = (value == 0);
        }

        private void OnSetIsProjectTemplate(bool value)
        {
            // A template carries no system passwords, so every password error is cleared and
            // launching is switched off. The view clears the system password boxes before this
            // setter runs.
            if (value)
            {
                PwdError1 = null;
                PwdError2 = null;
                PwdError3 = null;
                PwdError4 = null;
                PwdError23 = null;
                PwdError24 = null;
                IsLaunchWnm = false;
            }

            // Unchecking the template box enables the launch option again, whatever
            // SelectedWorkflow is.
            IsLaunchWnmEnabled = !value;
            RefreshCommands();
        }

        private void OnSetProjectName(string value)
        {
            // Only a non-empty invalid name gets a message. An empty name shows no error, but it
            // still blocks CreateCommand.
            Errors["ProjectName"] = !string.IsNullOrEmpty(value) && !Utilities.IsFileNameValid(value) ? Resources.InvalidCharacters : null;
            RefreshCommands();
        }

        /// <summary>
        /// All six fields are converted and checked on every call, whichever one changed, so the
        /// messages always reflect the whole form. A null SecureString counts as an empty string.
        /// </summary>
        private void OnSetPwd()
        {
            // Convert to strings
            string projectPwd = _projectPwd != null ? Utilities.ConvertToString(_projectPwd) : string.Empty;
            string projectPwdConfirm = _projectPwdConfirm != null ? Utilities.ConvertToString(_projectPwdConfirm) : string.Empty;
            string spwd = _spwd != null ? Utilities.ConvertToString(_spwd) : string.Empty;
            string spwdConfirm = _spwdConfirm != null ? Utilities.ConvertToString(_spwdConfirm) : string.Empty;
            string spwd2 = _spwd2 != null ? Utilities.ConvertToString(_spwd2) : string.Empty;
            string spwdConfirm2 = _spwdConfirm2 != null ? Utilities.ConvertToString(_spwdConfirm2) : string.Empty;

            // Validate
            bool hasErrorPd1 = projectPwd.Length > 0 && projectPwdConfirm.Length > 0 && !string.Equals(projectPwd, projectPwdConfirm);  // Projktets lösenord och Bekräfta
            bool hasErrorPd2 = spwd.Length > 0 && spwdConfirm.Length > 0 && !string.Equals(spwd, spwdConfirm);     // Online - Systemets lösenord och Bekräfta
            // The length check applies only after both entries match. For example, "abc" with
            // "abc" gives too-short (3 < 8), while "abc" with "abd" gives a mismatch instead.
            bool hasErrorPd3 = projectPwd.Length > 0 && projectPwdConfirm.Length > 0 && string.Equals(projectPwd, projectPwdConfirm) && projectPwd.Length < 8;    // Projktets lösenord > 8 tecken
            bool hasErrorPd4 = spwd.Length > 0 && spwdConfirm.Length > 0 && string.Equals(spwd, spwdConfirm) && spwd.Length < 8;       // Online - Systemets lösenord > 8 tecken
            bool hasErrorPd5 = projectPwd.Length > 0 && spwd.Length > 0 && string.Equals(projectPwd, spwd);     // Projktets lösenord och Systemets lösenord

            bool hasErrorPd23 = spwd2.Length > 0 && spwdConfirm2.Length > 0 && string.Equals(spwd2, spwdConfirm2) && spwd2.Length < 8;       // Offline - Systemets lösenord > 8 tecken
            bool hasErrorPd24 = spwd2.Length > 0 && spwdConfirm2.Length > 0 && !string.Equals(spwd2, spwdConfirm2);     // Offline - Systemets lösenord och Bekräfta
            bool hasErrorPd25 = projectPwd.Length > 0 && spwd2.Length > 0 && string.Equals(projectPwd, spwd2);     // Projktets lösenord och Offline - Systemets lösenord

            // Display messages
            string matchErrorMsg = Resources.PasswordDoesNotMatchTheConfirmPassword;
            string tooShortErrorMsg = Resources.PasswordMustContainAtLeast8Chars;
            string invalidPasswordMsg = Resources.ProjectPasswordShouldNotBeTheSameAsSystem;
            // Too-short takes precedence over the same-as-system message. PwdError1 reports a
            // collision with either system password, while PwdError3 and PwdError23 each report
            // only their own.
            PwdError1 = hasErrorPd3 ? tooShortErrorMsg : (hasErrorPd5 || hasErrorPd25 ? invalidPasswordMsg : null);
            PwdError2 = hasErrorPd1 ? matchErrorMsg : null;
            PwdError3 = hasErrorPd4 ? tooShortErrorMsg : (hasErrorPd5 ? invalidPasswordMsg : null);
            PwdError4 = hasErrorPd2 ? matchErrorMsg : null;
            PwdError23 = hasErrorPd23 ? tooShortErrorMsg : (hasErrorPd25 ? invalidPasswordMsg : null);
            PwdError24 = hasErrorPd24 ? matchErrorMsg : null;

            RefreshCommands();
        }

        /// <summary>
        /// This check runs independently of the error messages and converts the passwords again.
        /// Checks 1 to 3 must all pass; check 4 applies only to non-templates.
        /// </summary>
        private bool OnCreateCommandCanExecute(object parameter)
        {
            // ProjectName, ProjectPwd and ProjectPwdConfirm not null are enabled fields
            if (string.IsNullOrEmpty(_projectName) || !Utilities.IsFileNameValid(_projectName)
                || _projectPwd == null || _projectPwdConfirm == null)
                return false;

            // Evaluate project password
            if (_projectPwd.Length <= 7 || !string.Equals(Utilities.ConvertToString(_projectPwd), Utilities.ConvertToString(_projectPwdConfirm)))
                return false;

            // Templates skip every system password rule and need only a valid name and project
            // password.
            if (_isProjectTemplate)
                return true;

            // Evaluate system password
            bool isSpwdSet = (_spwd != null && _spwd.Length > 0);
            bool isSpwdConfirmSet = (_spwdConfirm != null && _spwdConfirm.Length > 0);
            bool isSpwd2Set = (_spwd2 != null && _spwd2.Length > 0);
            bool isSpwdConfirm2Set = (_spwdConfirm2 != null && _spwdConfirm2.Length > 0);

            // A complete online pair must be 8 or more characters, must match its confirmation,
            // and must differ from the project password.
            if (isSpwdSet && isSpwdConfirmSet)
            {
                // System password is online but not the same as project password
                if (_spwd.Length <= 7 || !string.Equals(Utilities.ConvertToString(_spwd), Utilities.ConvertToString(_spwdConfirm))
                    || string.Equals(Utilities.ConvertToString(_projectPwd), Utilities.ConvertToString(_spwd)))
                    return false;
            }
            else if(isSpwdSet || isSpwdConfirmSet)
                // Password exists but not confirm or vice versa
                return false;

            // Evaluate system password
            if (isSpwd2Set && isSpwdConfirm2Set)
            {
                // System password is offline but not the same as project password
                if (_spwd2.Length <= 7 || !string.Equals(Utilities.ConvertToString(_spwd2), Utilities.ConvertToString(_spwdConfirm2))
                    || string.Equals(Utilities.ConvertToString(_projectPwd), Utilities.ConvertToString(_spwd2)))
                    return false;
            }
            else if (isSpwd2Set || isSpwdConfirm2Set)
                // Password exists but not confirm or vice versa
                return false;

            // Either online or offline system password should be set
            if (isSpwdSet || isSpwd2Set)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The settings are only assigned here; nothing in this method persists them.
        /// </summary>
        private void OnCreateCommandExecuted(object parameter)
        {
            // Save changes to settings
            Settings.Default.NewOrOpenProjectDialogAtStartup = ShowAtStartup;
            Settings.Default.IsLaunchWnm = IsLaunchWnm;

            // Hands the positive result to the dialog window model supplied in the constructor.
            _dialogWindow.DialogResult = true;
        }

        #endregion
        
        #region New Design Properties

        /// <summary>
        /// Offline system password pair. It feeds the same OnSetPwd and CanExecute logic as the
        /// online pair.
        /// </summary>
        private SecureString _spwd2;

        public SecureString Spwd2
        {
            get { return _spwd2; }
            set
            {
                if (_spwd2 != value)
                {
                    _spwd2 = value;
                    OnSetPwd();
                    OnPropertyChanged("Spwd2");
                }
            }
        }

        private SecureString _spwdConfirm2;

        public SecureString SpwdConfirm2
        {
            get { return _spwdConfirm2; }
            set
            {
                if (_spwdConfirm2 != value)
                {
                    _spwdConfirm2 = value;
                    OnSetPwd();
                    OnPropertyChanged("SpwdConfirm2");
                }
            }
        }

        #endregion

        #region New Design Errors

        private string _pwdError23;
        /// <summary>
        /// Shown for the offline system password: either too short, or equal to the project
        /// password.
        /// </summary>
        public string PwdError23
        {
            get { return _pwdError23; }
            set
            {
                if (_pwdError23 != value)
                {
                    _pwdError23 = value;
                    Errors["PwdError23"] = value;
                    OnPropertyChanged("PwdError23");
                }
            }
        }

        private string _pwdError24;
        /// <summary>
        /// Shown when the offline system password and its confirmation differ.
        /// </summary>
        public string PwdError24
        {
            get { return _pwdError24; }
            set
            {
                if (_pwdError24 != value)
                {
                    _pwdError24 = value;
                    Errors["PwdError24"] = value;
                    OnPropertyChanged("PwdError24");
                }
            }
        }

        #endregion
    }
}
