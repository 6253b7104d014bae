/*
 * Drives the main window. It owns the open Project and builds the panel view models, and it turns
 * menu commands into dialogs and calls to ProjectService, WnmService, DeviceService and KeyFiles.
 * New, Open and Close first go through CloseProject, which asks to save through
 * PromptToSaveProject and can stop the action. After each change of Project, Refresh rebuilds the
 * trees, the window title and the command states. The selected workflow is kept in
 * Settings.Default.SelectedWorkflow and gates several commands. The recent-file list is read from
 * settings at construction and written back whenever a project is opened or saved under a new
 * name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using Resources = SmartIntego.Properties.Resources;
using Settings = SmartIntego.Properties.Settings;

namespace SmartIntego
{
    /// <summary>
    /// Main window view model. It holds the open project, the two left panels (online and offline
    /// workflow) and the main panel, and exposes the menu commands.
    /// </summary>
    public sealed class MainViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Cap on the recent-file list, applied both when the stored list is read and in
        /// CommitRecentFile.
        /// </summary>
        private const int MaxRecentFiles = 10;

        private readonly MainWindowModel _mainWindow;
        /// <summary>
        /// Bound as the recent-files menu. Index 0 is the project most recently opened or saved
        /// under a new name.
        /// </summary>
        private readonly ObservableCollection<string> _recentFiles = new ObservableCollection<string>();

        /// <summary>
        /// Each command field is created on first access by its property, so every later access
        /// returns the same instance and RaiseCanExecuteChanged reaches the bound control.
        /// </summary>
        private DelegateCommand _newProjectCommand;
        private DelegateCommand _openProjectCommand;
        private DelegateCommand _openRecentFileCommand;
        private DelegateCommand _saveProjectCommand;
        private DelegateCommand _saveAsProjectCommand;
        private DelegateCommand _closeProjectCommand;
        private DelegateCommand _exitCommand;
        private DelegateCommand _findNodeCommand;
        private DelegateCommand _optionsCommand;
        private DelegateCommand _waveNetManagerCommand;
        private DelegateCommand _exportDaiCommand;
        private DelegateCommand _aboutCommand;
        private DelegateCommand _importCommand;
        private DelegateCommand _exportCommand;
        private DelegateCommand _importCommand2;
        private DelegateCommand _exportCommand2;

        #endregion

        #region Construction

        public MainViewModel(MainWindowModel mainWindow)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));

            // The services are fetched once here and kept for the life of this view model.
            ProjectService = ServiceProvider.Current.GetService<ProjectService>();
            WnmService = ServiceProvider.Current.GetService<WnmService>();
            DeviceService = ServiceProvider.Current.GetService<DeviceService>();

            MainPanelView = new MainPanelViewModel(mainWindow);
            LeftPanelView = new LeftPanelViewModel(mainWindow);
            LeftPanelView2 = new LeftPanelViewModel2(mainWindow);
            // Restores the last used workflow into the main panel. The setting is only read here,
            // not written.
            MainPanelView.SelectWorkflow(Settings.Default.SelectedWorkflow);

            if (Settings.Default.RecentFiles != null)
            {
                // The stored StringCollection is filtered with OfType<string>, and Take caps a
                // longer stored list at MaxRecentFiles entries.
                Settings.Default.RecentFiles.OfType<string>().Take(MaxRecentFiles).ForEach(x => _recentFiles.Add(x));
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null while no project is open. Most command predicates test it first.
        /// </summary>
        public Project Project { get; private set; }

        public ProjectService ProjectService { get; private set; }

        internal WnmService WnmService { get; private set; }

        internal DeviceService DeviceService { get; private set; }

        public MainPanelViewModel MainPanelView { get; private set; }

        public LeftPanelViewModel LeftPanelView { get; private set; }

        public LeftPanelViewModel2 LeftPanelView2 { get; private set; }

        public ObservableCollection<string> RecentFiles => _recentFiles;

        public DelegateCommand NewProjectCommand => _newProjectCommand ?? (_newProjectCommand = new DelegateCommand(OnNewProjectCommandExecuted));

        public DelegateCommand OpenProjectCommand => _openProjectCommand ?? (_openProjectCommand = new DelegateCommand(x => OpenProject(null)));

        /// <summary>
        /// The parameter is the file name of a recent project.
        /// </summary>
        public DelegateCommand OpenRecentFileCommand => _openRecentFileCommand ?? (_openRecentFileCommand = new DelegateCommand(x => OpenProject((string)x)));

        /// <summary>
        /// Save needs an open, modified project, while Save As only needs an open project.
        /// </summary>
        public DelegateCommand SaveProjectCommand => _saveProjectCommand ?? (_saveProjectCommand = new DelegateCommand(OnSaveProjectCommandExecuted, x => Project != null && Project.IsModified));

        public DelegateCommand SaveAsProjectCommand => _saveAsProjectCommand ?? (_saveAsProjectCommand = new DelegateCommand(OnSaveAsProjectCommandExecuted, x => Project != null));

        public DelegateCommand CloseProjectCommand => _closeProjectCommand ?? (_closeProjectCommand = new DelegateCommand(x => CloseProject(), x => Project != null));

        public DelegateCommand ExitCommand => _exitCommand ?? (_exitCommand = new DelegateCommand(OnExitCommandExecuted));

        /// <summary>
        /// Find is enabled only in workflow 1. The WaveNet manager command is enabled only in
        /// workflow 0 and never for a template.
        /// </summary>
        public DelegateCommand FindNodeCommand => _findNodeCommand ?? (_findNodeCommand = new DelegateCommand(OnFindNodeCommandExecuted, x => Project != null && Settings.Default.SelectedWorkflow == 1));

        public DelegateCommand OptionsCommand => _optionsCommand ?? (_optionsCommand = new DelegateCommand(OnOptionsCommandExecuted));

        public DelegateCommand WaveNetManagerCommand => _waveNetManagerCommand ?? (_waveNetManagerCommand = new DelegateCommand(x => LaunchWnm(), x => Project != null && Settings.Default.SelectedWorkflow == 0 && !Project.IsProjectTemplate));

        /// <summary>
        /// The predicate asks WnmService on every CanExecute query, so the command turns on as soon
        /// as the manager's DAI file for this project exists.
        /// </summary>
        public DelegateCommand ExportDaiCommand => _exportDaiCommand ?? (_exportDaiCommand = new DelegateCommand(OnExportDaiCommandExecuted, x => Project != null && WnmService.IsWnmDaiFileExist(Project)));

        public DelegateCommand AboutCommand => _aboutCommand ?? (_aboutCommand = new DelegateCommand(OnAboutCommandExecuted));

        /// <summary>
        /// Online key files ("0" public key 1, "1" secret key 1 of the SIWO tool).
        /// </summary>
        public DelegateCommand ImportCommand => _importCommand ?? (_importCommand = new DelegateCommand(x => ImportKey(x, "SIWO"), x => CanImportKey(x)));

        /// <summary>
        /// Online key files ("0" public key 2, "1" secret key 2 for the SIWO tool).
        /// </summary>
        public DelegateCommand ExportCommand => _exportCommand ?? (_exportCommand = new DelegateCommand(x => ExportKey(x, "SIWO"), x => CanExportKey(x)));

        /// <summary>
        /// Offline key files of the area configuration tool (SIVCN).
        /// </summary>
        public DelegateCommand ImportCommand2 => _importCommand2 ?? (_importCommand2 = new DelegateCommand(x => ImportKey(x, "SIVCN"), x => CanImportKey(x)));

        /// <summary>
        /// All four key commands share CanImportKey and CanExportKey, so the SIWO and SIVCN
        /// variants are enabled by the same key state of the project.
        /// </summary>
        public DelegateCommand ExportCommand2 => _exportCommand2 ?? (_exportCommand2 = new DelegateCommand(x => ExportKey(x, "SIVCN"), x => CanExportKey(x)));

        #endregion

        #region Methods

        /// <summary>
        /// With the start-up setting on, reopens the most recent project, or starts the new-project
        /// dialog when the list is empty.
        /// </summary>
        internal void OnMainWindowLoaded()
        {
            // Clears the trees and sets the plain title before any project is opened, so the
            // window starts in the no-project state.
            Refresh(true);

            if (Settings.Default.NewOrOpenProjectDialogAtStartup)
            {
                // The first entry is the most recent file. If the list is empty or that file is
                // gone, the new-project dialog opens instead, with no error shown.
                string projectFileName = RecentFiles.FirstOrDefault();
                if (projectFileName != null && File.Exists(projectFileName))
                {
                    OpenProject(projectFileName);
                }
                else
                {
                    // Runs through the command so that the same handler as the menu runs,
                    // including CloseProject.
                    NewProjectCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// False keeps the window open (the user cancelled or saving failed).
        /// </summary>
        internal bool OnMainWindowClosing() => CloseProject();

        /// <summary>
        /// Rebuilds (clear) or updates both trees from the project, then the title and commands.
        /// </summary>
        public void Refresh(bool clear)
        {
            // Both trees are refreshed whatever workflow is selected.
            LeftPanelView.Refresh(clear);
            LeftPanelView2.Refresh(clear);

            // Only a rebuild with an open project selects a locks node, and only in the panel of
            // the current workflow.
            if (clear && Project != null)
            {
                if (Settings.Default.SelectedWorkflow == 0) LeftPanelView.SelectLocksNode();
                else LeftPanelView2.SelectLocksNode();
            }

            // With a project the format puts Project.Title first, then the assembly title and " V"
            // plus the version. Without a project only the assembly title and version remain.
            _mainWindow.Title = Project != null
                ? string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Project.Title)
                : Utilities.GetAssemblyTitle() + " V" + Utilities.GetAssemblyVersion();

            // Every predicate depends on Project or on settings, so the commands are re-evaluated
            // after each refresh.
            RefreshCommands();
        }

        public void RefreshCommands()
        {
            // Exit, Options, About and OpenRecentFile are left out of this list; none of them has
            // a CanExecute predicate.
            NewProjectCommand.RaiseCanExecuteChanged();
            OpenProjectCommand.RaiseCanExecuteChanged();
            SaveProjectCommand.RaiseCanExecuteChanged();
            SaveAsProjectCommand.RaiseCanExecuteChanged();
            CloseProjectCommand.RaiseCanExecuteChanged();
            FindNodeCommand.RaiseCanExecuteChanged();
            WaveNetManagerCommand.RaiseCanExecuteChanged();
            ExportDaiCommand.RaiseCanExecuteChanged();
            ImportCommand.RaiseCanExecuteChanged();
            ExportCommand.RaiseCanExecuteChanged();
            ImportCommand2.RaiseCanExecuteChanged();
            ExportCommand2.RaiseCanExecuteChanged();
        }

        private void SelectWorkflow(int workflow)
        {
            // The setting is written first because the FindNode and WaveNetManager predicates read
            // the setting, not the panel.
            Settings.Default.SelectedWorkflow = workflow;
            MainPanelView.SelectWorkflow(workflow);
        }

        private void OnNewProjectCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Create new project");

            // The current project is closed, with a save prompt, before the dialog opens. If the
            // user cancels that prompt, nothing changes.
            if (!CloseProject())
            {
                return;
            }

            var dialogWindow = new DialogWindowModel();
            // The dialog opens on the stored workflow.
            var view = new NewProjectViewModel(dialogWindow) { SelectedWorkflow = Settings.Default.SelectedWorkflow };
            if (dialogWindow.Show() != true)
            {
                return;
            }

            try
            {
                // Without an online system password the project still needs a 16-byte key; a
                // random one keeps it unknown.
                byte[] spwd = view.Spwd != null && view.Spwd.Length > 0
                    ? DeviceService.CreateKey(Utilities.ConvertToString(view.Spwd))
                    : Encryptor.GenerateRandom(16);
                // The second system password is optional. Without one, spwd2 stays null and null
                // is passed to Create.
                byte[] spwd2 = view.Spwd2 != null && view.Spwd2.Length > 0
                    ? DeviceService.CreateKey2(Utilities.ConvertToString(view.Spwd2))
                    : null;

                // The workflow is stored before Create, so it stays selected even if creation
                // fails or returns null.
                SelectWorkflow(view.SelectedWorkflow);

                Project project = ProjectService.Create(view.ProjectName, view.ProjectPwd, spwd, spwd2);
                // A null project ends the command with no message and no project open.
                if (project == null)
                {
                    return;
                }

                project.PwdHint = view.PwdHint;
                project.Content.IsProjectTemplate = view.IsProjectTemplate;

                Project = project;
                // Refresh(true) runs after the assignment so that the trees are rebuilt from the
                // new project.
                Refresh(true);

                // Here the dialog's launch choice decides. OpenProject uses the stored IsLaunchWnm
                // setting instead.
                if (view.IsLaunchWnm && view.SelectedWorkflow == 0 && !project.IsProjectTemplate)
                {
                    LaunchWnm();
                }
            }
            catch (Exception ex)
            {
                // Any failure from key creation or Create is logged and shown. If it happens
                // before the assignment, Project stays null, because the old project is already
                // closed.
                ShowError(ex);
            }
        }

        /// <summary>
        /// Without a file name the user picks a project file first; then the password dialog.
        /// </summary>
        private void OpenProject(string projectFileName)
        {
            Logger.Log.Write(Verbosity.Info, "Open existing project");

            if (!CloseProject())
            {
                return;
            }

            try
            {
                // Only the Open command passes null. The recent-file command passes a name and
                // skips the file picker.
                if (projectFileName == null)
                {
                    var fileWindow = new OpenFileWindowModel
                    {
                        Filter = ProjectService.GetProjectAndTemplateExtFilter(),
                        InitialDirectory = ProjectService.EnsureProjectsDirectory()
                    };
                    if (fileWindow.Show() != true)
                    {
                        return;
                    }

                    projectFileName = fileWindow.FileName;
                }

                // Picked and recent names are checked the same way. An invalid name is thrown and
                // reported by the outer catch.
                if (!ProjectService.IsProjectFileNameValid(projectFileName))
                {
                    throw new InvalidOperationException(Resources.ProjectFileNameIsNotValid);
                }

                var dialogWindow = new DialogWindowModel();
                // The template flag comes from the file extension alone, compared case-sensitively
                // with Names.ProjectPackageTemplateFileExt.
                var view = new OpenProjectViewModel(dialogWindow)
                {
                    ProjectName = ProjectService.GetProjectName(projectFileName),
                    IsProjectTemplate = Path.GetExtension(projectFileName) == Names.ProjectPackageTemplateFileExt,
                    SelectedWorkflow = Settings.Default.SelectedWorkflow
                };
                // Cancelling here returns after the old project has already been closed, which
                // leaves no project open.
                if (dialogWindow.Show() != true)
                {
                    return;
                }

                // The workflow is chosen before loading: Load rejects a file of the other workflow.
                SelectWorkflow(view.SelectedWorkflow);

                // Declared outside the try so that the catch can read whatever Load put in the ref
                // parameter. A null or empty hint is left out of the message.
                string projectPwdHint = null;
                Project project;
                try
                {
                    project = ProjectService.Load(projectFileName, view.ProjectPwd, ref projectPwdHint);
                }
                catch (CryptographicException)
                {
                    // A wrong password is shown as a message but, unlike other failures, is not
                    // logged as an error. With a hint, a second line is added holding the hint
                    // label, a space and the hint.
                    ShowMessage(MessageType.Error, string.IsNullOrEmpty(projectPwdHint)
                        ? Resources.ProjectPasswordIsNotCorrect
                        : Resources.ProjectPasswordIsNotCorrect + Environment.NewLine + Resources.PasswordsHintLabel + " " + projectPwdHint);
                    return;
                }

                ProjectService.SetProjectsDirectory(Path.GetDirectoryName(projectFileName));
                Project = project;
                // Only a successful load enters the recent list. A cancelled or failed open leaves
                // the list as it was.
                CommitRecentFile(projectFileName);
                Refresh(true);

                // Here the stored setting decides whether the manager starts, not a choice made in
                // the dialog.
                if (Settings.Default.IsLaunchWnm && view.SelectedWorkflow == 0 && !project.IsProjectTemplate)
                {
                    LaunchWnm();
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Moves the file to the front of the recent list and stores the list.
        /// </summary>
        private void CommitRecentFile(string projectFileName)
        {
            // Remove followed by Insert keeps each name once. For example, reopening the third
            // entry moves it to index 0 and shifts the first two down one place. Names that differ
            // only in case count as different entries.
            RecentFiles.Remove(projectFileName);
            RecentFiles.Insert(0, projectFileName);
            // Trims from the end. For example, ten entries plus a new name drop the oldest one.
            while (RecentFiles.Count > MaxRecentFiles)
            {
                RecentFiles.RemoveAt(RecentFiles.Count - 1);
            }

            // A fresh collection replaces the stored one, so the stored order matches RecentFiles
            // exactly.
            Settings.Default.RecentFiles = new StringCollection();
            RecentFiles.ForEach(x => Settings.Default.RecentFiles.Add(x));
        }

        /// <summary>
        /// Returns false when the user cancelled or saving failed; the project then stays open.
        /// </summary>
        private bool CloseProject()
        {
            // With no project there is nothing to save, so the close always succeeds.
            if (Project == null)
            {
                return true;
            }

            Logger.Log.Write(Verbosity.Info, "Close project");

            // YesNoCancel lets the user abort the close. A false result also covers a save that
            // failed or was cancelled.
            if (!PromptToSaveProject(MessageBoxButton.YesNoCancel))
            {
                return false;
            }

            // Project is cleared only after ProjectService.Close, and Refresh(true) then empties
            // both trees.
            ProjectService.Close(Project);
            Project = null;
            Refresh(true);
            return true;
        }

        private void OnSaveProjectCommandExecuted(object parameter)
        {
            // Input errors block the save. The user sees the error of the first panel that reports
            // one, and nothing is written.
            if (!PromptIfHasInputErrors())
            {
                SaveProject();
            }
        }

        /// <summary>
        /// A project that was never saved is saved as a new file.
        /// </summary>
        private bool SaveProject()
        {
            // An empty Directory means the project was never written, for example one just
            // created, so Save falls back to the file dialog.
            if (string.IsNullOrEmpty(Project.Directory))
            {
                return SaveProjectAs();
            }

            try
            {
                Logger.Log.Write(Verbosity.Info, "Save project");
                ProjectService.Save(Project, true);
                // Refresh(false) updates the trees, title and commands without clearing the trees.
                Refresh(false);
                return true;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return false;
            }
        }

        private void OnSaveAsProjectCommandExecuted(object parameter)
        {
            if (!PromptIfHasInputErrors())
            {
                SaveProjectAs();
            }
        }

        private bool SaveProjectAs()
        {
            // The filter is chosen from the template flag, and the project name is offered as the
            // file name.
            var fileWindow = new SaveFileWindowModel
            {
                Filter = ProjectService.GetProjectExtFilter(Project.IsProjectTemplate),
                InitialDirectory = ProjectService.EnsureProjectsDirectory(),
                FileName = Project.Name
            };
            // Cancel returns false, which makes a save prompt keep the project open.
            if (fileWindow.Show() != true)
            {
                return false;
            }

            try
            {
                Logger.Log.Write(Verbosity.Info, "Save project as \"{0}\"", fileWindow.FileName);
                ProjectService.SaveAs(Project, fileWindow.FileName, true);
                ProjectService.SetProjectsDirectory(Path.GetDirectoryName(fileWindow.FileName));
                // The new file name becomes the most recent entry, as it does after an open.
                CommitRecentFile(fileWindow.FileName);
                Refresh(false);
                return true;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return false;
            }
        }

        private void OnExitCommandExecuted(object parameter)
        {
            // Closing the main window runs OnMainWindowClosing, which may keep it open.
            ((Window)_mainWindow.GetWindow()).Close();
        }

        /// <summary>
        /// Returns true when there is nothing to save, the user answers No, or the save succeeds.
        /// </summary>
        internal bool PromptToSaveProject(MessageBoxButton messageBoxButton)
        {
            // A missing or unmodified project needs no prompt and counts as success.
            if (Project != null && Project.IsModified)
            {
                Logger.Log.Write(Verbosity.Info, "Prompt to save project");

                // The box is given Cancel as its MessageBoxResult, and its result maps Yes to
                // true, No to false and Cancel to null.
                bool? messageResult = new MessageWindowModel
                {
                    Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Resources.SaveProject),
                    Message = string.Format(Project.IsProjectTemplate ? Resources.WouldYouLikeToSaveProjectTemplate : Resources.WouldYouLikeToSaveProject, Project.Name),
                    MessageBoxButton = messageBoxButton,
                    MessageBoxImage = MessageBoxImage.Question,
                    MessageBoxResult = MessageBoxResult.Cancel
                }.Show();

                Logger.Log.Write(Verbosity.Info, "messageBoxButton={0}, result={1}", messageBoxButton, messageResult);

                if (messageResult == true)
                {
                    // Even after Yes, the method returns false if a panel has input errors or the
                    // save fails or is cancelled, so the caller keeps the project open.
                    return !PromptIfHasInputErrors() && SaveProject();
                }

                // No saves nothing and goes on; Cancel (null) stops.
                return messageResult == false && messageBoxButton != MessageBoxButton.OKCancel;
            }

            return true;
        }

        internal bool PromptIfHasInputErrors()
        {
            // The left panel is checked first. With errors in both panels, only LeftPanelView's
            // last error is reported.
            string error = LeftPanelView.HasInputErrors ? LeftPanelView.GetLastInputError()
                : LeftPanelView2.HasInputErrors ? LeftPanelView2.GetLastInputError() : null;
            if (error == null)
            {
                // False means there are no errors, so callers go on to save.
                return false;
            }

            Logger.Log.Write(Verbosity.Info, "Prompt if has input errors");
            ShowMessage(MessageType.Warning, string.Format(Resources.PleaseFixInputErrors, error));
            return true;
        }

        /// <summary>
        /// Must run on the UI thread; null when the dialog is cancelled.
        /// </summary>
        internal SecureString PromptForPassword()
        {
            Logger.Log.Write(Verbosity.Info, "Prompt for password");

            var dialogWindow = new DialogWindowModel();
            var view = new PasswordViewModel(dialogWindow);
            return dialogWindow.Show() == true ? view.Pwd : null;
        }

        /// <summary>
        /// Writes the project's area configuration as the area configuration tool's
        /// "&lt;name&gt;-SIVCNConfig.xml", encrypted with secret key 1 and signed with key 2 when all
        /// keys are there. The file is asked for once and kept in the project.
        /// </summary>
        internal void ExportAreaConfig2()
        {
            try
            {
                // Cancelling the picker leaves PathAutoImportExport2 empty, so the next export
                // asks again.
                ProjectContent content = Project.Content;
                if (string.IsNullOrEmpty(content.PathAutoImportExport2))
                {
                    var fileWindow = new SaveFileWindowModel
                    {
                        Filter = Resources.VcnConfigurationFiles,
                        InitialDirectory = ProjectService.EnsureProjectsDirectory(),
                        FileName = Project.Name + "-SIVCNConfig.xml"
                    };
                    if (fileWindow.Show() != true)
                    {
                        ShowMessage(MessageType.Warning, Resources.TheFileForAutomaticExportIsNotDeclared);
                        return;
                    }

                    // The path is stored before the export runs, so it is kept even if
                    // ExportAreaConfig2 throws.
                    content.PathAutoImportExport2 = fileWindow.FileName;
                }

                ProjectService.ExportAreaConfig2(Project, content.PathAutoImportExport2);
                Logger.Log.Write(Verbosity.Info, "Exported area configuration \"{0}\"", content.PathAutoImportExport2);
                // The export id and time are the project's own: they are saved with it.
                SetProjectModified();
                ShowMessage(MessageType.Info, Resources.AutomaticallyExportedVcnConfiguration);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        #region Keys

        /// <summary>
        /// "0" public key 1 (until it is there), "1" secret key 1 (needs key 2, until it is there).
        /// </summary>
        private bool CanImportKey(object parameter)
        {
            // Templates take no keys, so a template disables all four key commands, the same as
            // having no project.
            if (Project == null || Project.IsProjectTemplate)
            {
                return false;
            }

            // A null parameter or any string other than "0" takes the secret-key branch. For
            // example, "1" with RKey2 set and SKey1 null enables the secret import.
            return (string)parameter == "0"
                ? !Project.Content.RKey1.HasValue
                : Project.Content.RKey2.HasValue && Project.Content.SKey1 == null;
        }

        /// <summary>
        /// "0" public key 2 (until it is made), "1" secret key 2 (needs public key 1, until it is made).
        /// </summary>
        private bool CanExportKey(object parameter)
        {
            if (Project == null || Project.IsProjectTemplate)
            {
                return false;
            }

            // Once RKey1 and RKey2 both have values and neither secret key is set, both secret-key
            // commands are enabled, one for import and one for export.
            return (string)parameter == "0"
                ? !Project.Content.RKey2.HasValue
                : Project.Content.RKey1.HasValue && Project.Content.SKey2 == null;
        }

        /// <summary>
        /// Reads "&lt;project&gt;-&lt;tool&gt;PublicKey1.xml" or "...SecretKey1.xml", written by the key tool.
        /// </summary>
        private void ImportKey(object parameter, string tool)
        {
            // For example, project "P", tool "SIVCN" and parameter "1" suggest the file name
            // "P-SIVCNSecretKey1.xml".
            bool isPublicKey = (string)parameter == "0";
            var fileWindow = new OpenFileWindowModel
            {
                Filter = tool == "SIWO" ? Resources.WoConfigurationFiles : Resources.VcnConfigurationFiles,
                InitialDirectory = ProjectService.EnsureProjectsDirectory(),
                FileName = Project.Name + "-" + tool + (isPublicKey ? "PublicKey1.xml" : "SecretKey1.xml")
            };
            // The picker runs outside the try, so only the import itself is caught and reported.
            if (fileWindow.Show() != true)
            {
                return;
            }

            try
            {
                Logger.Log.Write(Verbosity.Info, "Import key \"{0}\"", fileWindow.FileName);
                KeyFiles.Import(Project.Content, fileWindow.FileName, isPublicKey);
                // A key changes the project content, so the project is marked modified and the key
                // commands re-check their predicates.
                SetProjectModified();
                ShowMessage(MessageType.Info, isPublicKey ? Resources.ImportedPublicKey1 : Resources.ImportedSecretKey1);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Makes key 2 and writes "&lt;project&gt;-&lt;tool&gt;PublicKey2.xml" (the public half of a new RSA
        /// key) or "...SecretKey2.xml" (32 random bytes encrypted with public key 1).
        /// </summary>
        private void ExportKey(object parameter, string tool)
        {
            bool isPublicKey = (string)parameter == "0";
            var fileWindow = new SaveFileWindowModel
            {
                Filter = tool == "SIWO" ? Resources.WoConfigurationFiles : Resources.VcnConfigurationFiles,
                InitialDirectory = ProjectService.EnsureProjectsDirectory(),
                FileName = Project.Name + "-" + tool + (isPublicKey ? "PublicKey2.xml" : "SecretKey2.xml")
            };
            // Cancelling writes nothing and leaves the keys as they were.
            if (fileWindow.Show() != true)
            {
                return;
            }

            try
            {
                Logger.Log.Write(Verbosity.Info, "Export key \"{0}\"", fileWindow.FileName);
                KeyFiles.Export(Project.Content, fileWindow.FileName, isPublicKey);
                SetProjectModified();
                ShowMessage(MessageType.Info, isPublicKey ? Resources.ExportedPublicKey2 : Resources.ExportedSecretKey2);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        #endregion

        private void SetProjectModified()
        {
            // Both flags are set because they are separate, and the Save command reads
            // Project.IsModified.
            Project.Content.IsModified = true;
            Project.IsModified = true;
            // Lets Save and the key commands re-read their predicates at once.
            RefreshCommands();
        }

        private void OnFindNodeCommandExecuted(object parameter)
        {
            var dialogWindow = new DialogWindowModel();
            // The instance is not kept. Only the dialog window is shown.
            new FindViewModel(dialogWindow, _mainWindow);
            dialogWindow.Show();
        }

        private void OnOptionsCommandExecuted(object parameter)
        {
            var dialogWindow = new DialogWindowModel();
            var view = new OptionsViewModel(dialogWindow, _mainWindow);
            // The project is marked modified only after OK, with project options present and
            // changed.
            if (dialogWindow.Show() == true && view.ProjectOptionsView != null && view.ProjectOptionsChanged)
            {
                SetProjectModified();
                Refresh(false);
            }
        }

        /// <summary>
        /// Runs the WaveNet manager on the project's temp folder and merges what it wrote.
        /// </summary>
        private void LaunchWnm()
        {
            try
            {
                // Each entry pairs a CenNode and a LockNode with a status text. A null LockNode
                // makes the row name the CenNode as a gateway or router.
                var mergeStatuses = new List<Tuple<CenNode, LockNode, string>>();
                WnmService.LaunchWnm(Project, Project.TempDirectory, mergeStatuses);

                if (mergeStatuses.Any())
                {
                    var dialogWindow = new DialogWindowModel();
                    var view = new LocksStatusViewModel(dialogWindow, Resources.LocksMergeStatusLabel);
                    // Sequence numbers start at 1. For example, three statuses give the rows "1",
                    // "2" and "3".
                    int i = 1;
                    foreach (Tuple<CenNode, LockNode, string> status in mergeStatuses)
                    {
                        view.Items.Add(new LockStatusViewModel
                        {
                            Sequence = (i++).ToString(),
                            Node = status.Item2 != null
                                ? string.Format(Resources.LockItem, status.Item2.Name)
                                : string.Format(status.Item1.IsGateway ? Resources.GatewayNodeItem : Resources.RouterNodeItem, status.Item1.Name),
                            ImageUri = Names.OkUri,
                            Status = status.Item3
                        });
                    }
                    dialogWindow.Show();
                }

                // Automatic DAI export runs the same handler as the menu, so the user still picks
                // the target file.
                if (Project.Content.IsAutoDaiExport && WnmService.IsWnmDaiFileExist(Project))
                {
                    OnExportDaiCommandExecuted(null);
                }

                // Refresh(true) rebuilds the trees from what the manager merged into the project.
                Refresh(true);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Writes the manager's DeviceAddressInfo.csv, completed with the project's lock data, to a
        /// file the user picks.
        /// </summary>
        private void OnExportDaiCommandExecuted(object parameter)
        {
            var fileWindow = new SaveFileWindowModel
            {
                Filter = WnmService.GetWnmDaiExtFilter(),
                InitialDirectory = ProjectService.EnsureProjectsDirectory(),
                FileName = Names.WnmDaiFileName
            };
            // Cancel writes nothing and logs nothing.
            if (fileWindow.Show() != true)
            {
                return;
            }

            try
            {
                // The returned count is used only in the log entry, as the number of locks.
                int count = WnmService.ExportDai(Project, fileWindow.FileName);
                Logger.Log.Write(Verbosity.Info, "Exported \"{0}\", locks={1}", fileWindow.FileName, count);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void OnAboutCommandExecuted(object parameter)
        {
            var dialogWindow = new DialogWindowModel();
            new AboutViewModel(dialogWindow);
            dialogWindow.Show();
        }

        /// <summary>
        /// Builds a new dialog for each message. The message view model is not kept.
        /// </summary>
        private void ShowMessage(MessageType messageType, string message)
        {
            var dialogWindow = new DialogWindowModel();
            new MessageViewModel(dialogWindow) { MessageType = messageType, Message = message };
            dialogWindow.Show();
        }

        private void ShowError(Exception ex)
        {
            // The same formatted text is logged at Error level and shown, so the log matches the
            // dialog.
            string message = Utilities.FormatErrorMessage(ex);
            Logger.Log.Write(Verbosity.Error, message);
            ShowMessage(MessageType.Error, message);
        }

        #endregion
    }
}
