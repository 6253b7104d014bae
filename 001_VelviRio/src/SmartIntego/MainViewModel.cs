/*
 * Drives the main window of a WPF editor for area and lock configurations. It owns the loaded
 * AreaConfig2 project, its ProjectKeys, and the folder and name they are stored under, and it
 * mirrors the project as a tree of TreeNodeViewModel items whose Tag holds the view model shown in
 * the main panel. Menu commands create, open, save, close and export a project, and load, generate
 * or reset its keys; project and key file names are the folder plus the project name plus a fixed
 * suffix. Edits go through SetAndRefreshModified, and RefreshCommands re-evaluates which commands
 * are enabled after each state change. Before a modified project is replaced or closed, the user
 * is offered a save, and cancelling that prompt stops the operation.
 */
namespace SmartIntego
{
    using SmartIntego.Properties;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows;

    /// <summary>
    /// All project state lives in this one instance. A null _project means no project is open, and
    /// most CanExecute handlers test that first, so the key and tree fields are only read while a
    /// project exists.
    /// </summary>
    public sealed class MainViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Tag of the Areas group node. That node has no view model, so this string identifies it
        /// in the selection, add and delete checks, and OnItemSelected leaves the main panel null
        /// for it.
        /// </summary>
        private const string AreasTag = "AREAS";

        private readonly MainWindowModel _mainWindow;

        /// <summary>
        /// Last non-null node passed to OnItemSelected; the add and delete commands act on this
        /// node.
        /// </summary>
        private TreeNodeViewModel _selectedTreeNodeView;

        private DelegateCommand _newProjectCommand;

        private DelegateCommand _openProjectCommand;

        private DelegateCommand _closeProjectCommand;

        private DelegateCommand _saveProjectCommand;

        private DelegateCommand _sendCommand;

        private DelegateCommand _loadKeyCommand;

        private DelegateCommand _saveKeyCommand;

        private DelegateCommand _exportCommand;

        private DelegateCommand _exitCommand;

        private DelegateCommand _resetKeysCommand;

        private DelegateCommand _addNodeCommand;

        private DelegateCommand _deleteNodeCommand;

        private DelegateCommand _aboutCommand;

        private DelegateCommand _openRecentFileCommand;

        private ViewModelBase _mainPanelView;

        private string _statusText;

        /// <summary>
        /// Folder of the open project. It stays null for a project created by New until its first
        /// save, which is why SaveProject and the key loader ask for a folder in that case.
        /// </summary>
        private string _projectDirectory;

        /// <summary>
        /// Name typed in the new-project dialog, or taken from the project file name without its
        /// suffix. It is the prefix of the project file and of every key file.
        /// </summary>
        private string _projectName;

        /// <summary>
        /// Set after any edit and for a new project. It enables Save, disables Send, and makes
        /// closing prompt for a save.
        /// </summary>
        private bool _isProjectModified;

        /// <summary>
        /// Keys of the open project; null whenever _project is null, so the key command checks test
        /// _project first.
        /// </summary>
        private ProjectKeys _projectKeys;

        /// <summary>
        /// Loaded or newly created configuration; null means no project is open.
        /// </summary>
        private AreaConfig2 _project;
        
        /// <summary>
        /// Most recent entry first; CommitRecentProjectFile copies each change back to
        /// Settings.Default.RecentFiles.
        /// </summary>
        private readonly ObservableCollection<string> _recentFiles = new ObservableCollection<string>();

        /// <summary>
        /// Root nodes of the tree. After Refresh these are the configuration node and the Areas
        /// node, or nothing when no project is open.
        /// </summary>
        private readonly ObservableCollection<TreeNodeViewModel> _items = new ObservableCollection<TreeNodeViewModel>();

        #endregion

        #region Construction

        public MainViewModel(MainWindowModel mainWindow)
        {
            // The window is needed for titles and is passed into every child view model that
            // Refresh and the add command create.
            if(mainWindow == null)
                throw new ArgumentNullException(nameof(mainWindow));

            _mainWindow = mainWindow;

            // Recent files are loaded here so that OnMainWindowLoaded can already open the first
            // entry.
            RefreshRecentFiles();

            StatusText = Properties.Resources.Ready;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each command is created on first access and cached, so RefreshCommands raises
        /// CanExecuteChanged on the same instance the view is bound to.
        /// </summary>
        public DelegateCommand NewProjectCommand
        {
            get
            {
                if(_newProjectCommand == null)
                    _newProjectCommand = new DelegateCommand(OnNewProjectCommandExecuted);

                return _newProjectCommand;
            }
        }

        public DelegateCommand OpenProjectCommand
        {
            get
            {
                if(_openProjectCommand == null)
                    _openProjectCommand = new DelegateCommand(OnOpenProjectCommandExecuted);

                return _openProjectCommand;
            }
        }

        public DelegateCommand CloseProjectCommand
        {
            get
            {
                if(_closeProjectCommand == null)
                    _closeProjectCommand = new DelegateCommand(OnCloseProjectCommandExecuted, OnCloseProjectCommandCanExecute);

                return _closeProjectCommand;
            }
        }

        public DelegateCommand SaveProjectCommand
        {
            get
            {
                if(_saveProjectCommand == null)
                    _saveProjectCommand = new DelegateCommand(OnSaveProjectCommandExecuted, OnSaveProjectCommandCanExecute);

                return _saveProjectCommand;
            }
        }

        public DelegateCommand SendCommand
        {
            get
            {
                if(_sendCommand == null)
                    _sendCommand = new DelegateCommand(OnSendCommandExecuted, OnSendCommandCanExecute);

                return _sendCommand;
            }
        }

        public DelegateCommand LoadKeyCommand
        {
            get
            {
                if(_loadKeyCommand == null)
                    _loadKeyCommand = new DelegateCommand(OnLoadKeyCommandExecuted, OnLoadKeyCommandCanExecute);

                return _loadKeyCommand;
            }
        }

        public DelegateCommand SaveKeyCommand
        {
            get
            {
                if(_saveKeyCommand == null)
                    _saveKeyCommand = new DelegateCommand(OnSaveKeyCommandExecuted, OnSaveKeyCommandCanExecute);

                return _saveKeyCommand;
            }
        }

        public DelegateCommand ExportCommand
        {
            get
            {
                if(_exportCommand == null)
                    _exportCommand = new DelegateCommand(OnExportCommandExecuted, OnExportCommandCanExecute);

                return _exportCommand;
            }
        }

        public ObservableCollection<string> RecentFiles => _recentFiles;

        /// <summary>
        /// Takes the full project file path as the command parameter and opens it through
        /// OpenProject with a known file name, which skips the folder and name dialogs.
        /// </summary>
        public DelegateCommand OpenRecentFileCommand => _openRecentFileCommand ?? (_openRecentFileCommand = new DelegateCommand(x => OpenProject((string)x)));

        public DelegateCommand ExitCommand
        {
            get
            {
                if(_exitCommand == null)
                    _exitCommand = new DelegateCommand(OnExitCommandExecuted);

                return _exitCommand;
            }
        }

        public DelegateCommand ResetKeysCommand
        {
            get
            {
                if(_resetKeysCommand == null)
                    _resetKeysCommand = new DelegateCommand(OnResetKeysCommandExecuted, OnResetKeysCommandCanExecute);

                return _resetKeysCommand;
            }
        }

        public DelegateCommand AddNodeCommand
        {
            get
            {
                if(_addNodeCommand == null)
                    _addNodeCommand = new DelegateCommand(OnAddNodeCommandExecuted, OnAddNodeCommandCanExecute);

                return _addNodeCommand;
            }
        }

        public DelegateCommand DeleteNodeCommand
        {
            get
            {
                if(_deleteNodeCommand == null)
                    _deleteNodeCommand = new DelegateCommand(OnDeleteNodeCommandExecuted, OnDeleteNodeCommandCanExecute);

                return _deleteNodeCommand;
            }
        }

        public DelegateCommand AboutCommand
        {
            get
            {
                if(_aboutCommand == null)
                    _aboutCommand = new DelegateCommand(OnAboutCommandExecuted);

                return _aboutCommand;
            }
        }

        public ObservableCollection<TreeNodeViewModel> Items => _items;

        public ViewModelBase MainPanelView
        {
            get
            {
                return _mainPanelView;
            }
            set
            {
                // Compares by reference, so assigning the same view model again raises no change
                // notification.
                if(!ReferenceEquals(_mainPanelView, value))
                {
                    _mainPanelView = value;
                    OnPropertyChanged(nameof(MainPanelView));
                }
            }
        }

        public string StatusText
        {
            get
            {
                return _statusText;
            }
            set
            {
                if(_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        /// <summary>
        /// Null while no project is open.
        /// </summary>
        internal AreaConfig2 Project => _project;

        #endregion

        #region Methods

        internal void OnMainWindowLoaded()
        {
            // With the setting on, startup opens the most recent project, or shows the new-project
            // dialog if the list is empty. With the setting off, the window starts with no
            // project.
            if(Settings.Default.NewOrOpenProjectDialogAtStartup)
            {
                var projectFileName = RecentFiles.FirstOrDefault();

                if(projectFileName != null)
                {
                    Logger.Log.Write(Verbosity.Info, "Open last file=\"{0}\"", projectFileName);
                    OpenProject(projectFileName);
                }
                else
                {
                    NewProjectCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// The result goes back to the closing window. False comes from a cancelled save prompt,
        /// input errors or a failed save; true means the project was closed or there was nothing to
        /// close.
        /// </summary>
        internal bool OnMainWindowClosing() => CloseProject();

        internal void OnItemSelected(TreeNodeViewModel value)
        {
            // A null selection keeps the previous node and panel but still refreshes the commands.
            if(value != null)
            {
                _selectedTreeNodeView = value;

                // The title names the project and the kind of node selected. A node whose tag
                // matches none of the four kinds gets the plain application title.
                if(value.Tag is ConfigViewModel configView)
                    _mainWindow.Title = $"{string.Format("{0} ({1})", _projectName, Properties.Resources.Configuration)} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}";
                else if(Equals(value.Tag, AreasTag))
                    _mainWindow.Title = $"{string.Format("{0} ({1})", _projectName, Properties.Resources.Areas)} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}";
                else if(value.Tag is AreaViewModel areaView)
                    _mainWindow.Title = $"{string.Format("{0} ({1})", _projectName, Properties.Resources.Area)} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}";
                else if(value.Tag is LockViewModel lockView)
                    _mainWindow.Title = $"{string.Format("{0} ({1})", _projectName, Properties.Resources.Lock)} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}";
                else
                    _mainWindow.Title = Utilities.GetAssemblyTitle() + " V" + Utilities.GetAssemblyVersion();

                // For the Areas node the tag is a string, so the main panel becomes null.
                MainPanelView = value.Tag as ViewModelBase;
            }

            RefreshCommands();
        }

        private void Refresh()
        {
            // The whole tree is rebuilt from the model, so existing node view models and their
            // bold markers are discarded.
            Items.Clear();

            if(_project != null)
            {
                var configTreeNodeView = new TreeNodeViewModel
                {
                    ImageUri = "pack://application:,,,/SmartIntego;component/Resources/Images/Cards.png",
                    Text = Properties.Resources.Configuration
                };

                configTreeNodeView.Tag = new ConfigViewModel(_mainWindow, configTreeNodeView) { Target = _project };

                Items.Add(configTreeNodeView);

                var areasTreeNodeView = new TreeNodeViewModel
                {
                    ImageUri = "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodes.png",
                    Text = Properties.Resources.Areas,
                    Tag = AreasTag
                };

                Items.Add(areasTreeNodeView);

                // Areas and locks are added in the order they appear in the model.
                foreach(var area in _project.Areas)
                {
                    var areaTreeNodeView = new TreeNodeViewModel
                    {
                        ImageUri = "pack://application:,,,/SmartIntego;component/Resources/Images/LockSectorNode.png",
                        Text = string.Format(Properties.Resources.AreaItem, area.Name)
                    };

                    // Each area view model receives the Areas node as its parent along with its
                    // own node.
                    areaTreeNodeView.Tag = new AreaViewModel(_mainWindow, areasTreeNodeView, areaTreeNodeView) { Target = area };

                    areasTreeNodeView.Children.Add(areaTreeNodeView);

                    foreach(var @lock in area.Locks)
                    {
                        var lockTreeNodeView = new TreeNodeViewModel
                        {
                            ImageUri = GetLockStateImageUri(@lock.State),
                            Text = string.Format(Properties.Resources.LockItem, @lock.Name)
                        };

                        // Lock view models receive the owning area model as well as the lock, plus
                        // the area node as parent.
                        lockTreeNodeView.Tag = new LockViewModel(_mainWindow, areaTreeNodeView, lockTreeNodeView) { AreaItem2 = area, Target = @lock };

                        areaTreeNodeView.Children.Add(lockTreeNodeView);
                    }
                }

                // Selecting the configuration node makes it the starting selection after every
                // rebuild.
                configTreeNodeView.IsSelected = true;
            }
            else
            {
                // With no project the tree stays empty and the main panel is cleared.
                MainPanelView = null;
            }

            RefreshCommands();
        }

        private void RefreshCommands()
        {
            // Every command that has a CanExecute handler is notified, since those handlers depend
            // on _project, _isProjectModified, the keys or the selected node.
            NewProjectCommand.RaiseCanExecuteChanged();

            OpenProjectCommand.RaiseCanExecuteChanged();

            CloseProjectCommand.RaiseCanExecuteChanged();

            SaveProjectCommand.RaiseCanExecuteChanged();

            SendCommand.RaiseCanExecuteChanged();

            ExportCommand.RaiseCanExecuteChanged();

            LoadKeyCommand.RaiseCanExecuteChanged();

            SaveKeyCommand.RaiseCanExecuteChanged();

            ResetKeysCommand.RaiseCanExecuteChanged();

            AddNodeCommand.RaiseCanExecuteChanged();

            DeleteNodeCommand.RaiseCanExecuteChanged();
        }

        private void RefreshRecentFiles()
        {
            // Entries are read only when the setting exists; otherwise the list is left as it is.
            var recentFiles = Settings.Default.RecentFiles;

            if(recentFiles != null)
            {
                // MaxRecentFiles is kept within 1 to 30. A value of 0 or 45, for example, becomes
                // 10, and the corrected value is written back into the settings object.
                if(Settings.Default.MaxRecentFiles <= 0 ||
                    Settings.Default.MaxRecentFiles > 30)
                {
                    Settings.Default.MaxRecentFiles = 10; // Default
                }

                RecentFiles.Clear();

                // Only string entries are taken, up to the limit. A stored list of 15 with a limit
                // of 10 shows the first 10.
                recentFiles.OfType<string>().Take(Settings.Default.MaxRecentFiles).ForEach(x => RecentFiles.Add(x));
            }
        }

        private void CommitRecentProjectFile()
        {
            // Does nothing without a project. The project file path moves to the front: reopening
            // b in [a, b, c] gives [b, a, c], and opening a new d with a limit of 3 drops the last
            // entry and gives [d, a, b].
            if(Project != null)
            {
                // Add file name
                var fileName = _projectDirectory + @"\" + _projectName + "-SIVCNConfig.xml";

                var index = RecentFiles.IndexOf(fileName);
                if(index != -1)
                {
                    RecentFiles.RemoveAt(index);
                }
                else
                {
                    if(RecentFiles.Count >= Settings.Default.MaxRecentFiles)
                        RecentFiles.RemoveAt(RecentFiles.Count - 1);
                }
                RecentFiles.Insert(0, fileName);

                // The settings list is replaced by a fresh copy of the visible list, in the same
                // order.
                Settings.Default.RecentFiles = new StringCollection();
                RecentFiles.ForEach(x => Settings.Default.RecentFiles.Add(x));

                Logger.Log.Write(Verbosity.Info, "projectFileName={0}", fileName);
            }
        }

        /// <summary>
        /// Entry point for any edit. It sets the flag so Save is enabled and Send disabled, then
        /// refreshes all commands.
        /// </summary>
        internal void SetAndRefreshModified()
        {
            Logger.Log.Write(Verbosity.Info, "Project is modified.");

            _isProjectModified = true;

            RefreshCommands();
        }

        private void OnNewProjectCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Create new project");

            // An unmodified project is replaced without a prompt. A modified one must be closed
            // first, and a cancelled or failed save stops the command.
            if(_project != null && _isProjectModified &&
                !CloseProject())
            {
                // Do nothing
                return;
            }

            var window = new DialogWindowModel();
            var view = new NewProjectViewModel(window);
            // Nothing changes unless the dialog is confirmed.
            if(window.Show() == true)
            {
                // A new project starts with an empty key set and no folder, so its first save asks
                // where to store it.
                _projectKeys = new ProjectKeys();

                _project = new AreaConfig2();
                _project.ExportTime = DateTime.Now.ToUniversalTime();
                // Expiry is counted from the export time in UTC. With ExpiryDays 30, a project
                // created at 10:00 UTC expires at 10:00 UTC thirty days later.
                _project.ExpiryTime = _project.ExportTime.AddDays(Settings.Default.ExpiryDays);

                _projectDirectory = null;
                _projectName = view.ProjectName;
                // A new project counts as modified at once, so Save is enabled and Send stays
                // disabled until it has been saved.
                _isProjectModified = true;

                Refresh();
            }
        }

        /// <summary>
        /// A null file name makes OpenProject ask for the folder and the project name.
        /// </summary>
        private void OnOpenProjectCommandExecuted(object parameter) => OpenProject(null);

        private void OpenProject(string projectFileName)
        {
            Logger.Log.Write(Verbosity.Info, "Open existing project");

            // Same rule as for a new project: only a modified project triggers the close prompt,
            // and cancelling that prompt aborts the open.
            if(_project != null && _isProjectModified &&
                !CloseProject())
            {
                // Do nothing
                return;
            }

            try
            {
                string projectDirectory = null;
                string projectName = null;

                if(projectFileName == null)
                {
                    // The folder browser starts at the remembered projects folder, or at the
                    // default folder if the setting is unusable.
                    projectDirectory = EnsureProjectsDirectory();
                    var folderBrowser = new FolderBrowserWindowModel
                    {
                        Title = Properties.Resources.ChooseProjectsFolderForOpenLabel,
                        NewFolderButtonVisible = false,
                        InitialDirectory = Environment.SpecialFolder.MyComputer,
                        Path = projectDirectory
                    };
                    if(folderBrowser.Show() != true)
                        return;

                    projectDirectory = folderBrowser.Path;

                    var window = new DialogWindowModel();
                    var view = new OpenProjectViewModel(window);
                    // Every top-level file in the folder ending in -SIVCNConfig.xml becomes a
                    // choice, listed without that suffix. Lobby-SIVCNConfig.xml, for example, is
                    // listed as Lobby.
                    foreach(var path in Directory.GetFiles(folderBrowser.Path, "*-SIVCNConfig.xml", SearchOption.TopDirectoryOnly))
                        view.ProjectNames.Add(Path.GetFileName(path).Replace("-SIVCNConfig.xml", string.Empty));

                    // Select first item.
                    view.ProjectName = view.ProjectNames.FirstOrDefault();

                    if(window.Show() != true)
                        return;

                    projectName = view.ProjectName;
                }
                else
                {
                    // For a known path, the name is the file name without its extension and
                    // suffix: C:\P\Lobby-SIVCNConfig.xml gives folder C:\P and name Lobby.
                    projectDirectory = Path.GetDirectoryName(projectFileName);
                    projectName = Path.GetFileNameWithoutExtension(projectFileName).Replace("-SIVCNConfig", string.Empty);
                }

                // The chosen folder is remembered as the projects folder before the project is
                // read, even if loading fails later.
                SetProjectsDirectory(projectDirectory);

                // Key files are looked up by the same directory\name prefix the project file uses.
                // They replace the open project's keys only once the project has loaded.
                var projectKeys = new ProjectKeys();
                projectKeys.Load(projectDirectory + @"\" + projectName);
                // Without the full key set, both read attempts below use null keys.
                var hasAllKeys = projectKeys.HasAllKeys();

                // The path is rebuilt from folder and name, so a recent-file entry and a dialog
                // choice end at the same file name.
                projectFileName = projectDirectory + @"\" + projectName + "-SIVCNConfig.xml";
                Logger.Log.Write(Verbosity.Trace, "projectFileName=\"{0}\"", projectFileName);

                // The first attempt uses SKey1 with RKey2. Any exception, including a missing
                // file, falls through to the second attempt.
                try
                {
                    Logger.Log.Write(Verbosity.Info, "Try to open existing project with S1/R2, HasAllKeys={0}", hasAllKeys);

                    // 1. Try existing project with old keys and SIGNATURE=false S1/R2.
                    using(var projectFileStream = new FileStream(projectFileName, FileMode.Open))
                    {
                        if(hasAllKeys)
                            _project = AreaConfig2Serializer.Deserialize(projectFileStream, projectKeys.SKey1, projectKeys.RKey2);
                        else
                            _project = AreaConfig2Serializer.Deserialize(projectFileStream, null, null);
                    }
                }
                catch(Exception ex)
                {
                    // The second attempt switches to SKey2 with RKey1, the pair SaveProject writes
                    // with, so files saved by this code load here when the first pair fails. If
                    // this attempt also throws, the outer handler shows the error and none of the
                    // fields below are assigned.
                    Logger.Log.Write(Verbosity.Warning, "{0}. Try to open existing project with S2/R1, HasAllKeys={1}", ex.ToString(), hasAllKeys);

                    // 2. Try existing project with SIGNATURE=true S2/R1.
                    using(var projectFileStream = new FileStream(projectFileName, FileMode.Open))
                    {
                        if(hasAllKeys)
                            _project = AreaConfig2Serializer.Deserialize(projectFileStream, projectKeys.SKey2, projectKeys.RKey1);
                        else
                            _project = AreaConfig2Serializer.Deserialize(projectFileStream, null, null);
                    }
                }
                // Export and expiry times are renewed from the current UTC time on every open.
                _project.ExportTime = DateTime.Now.ToUniversalTime();
                _project.ExpiryTime = _project.ExportTime.AddDays(Settings.Default.ExpiryDays);

                // Keys, folder and name are replaced only after the file was read, so a failed
                // open leaves them unchanged.
                _projectKeys = projectKeys;
                _projectDirectory = projectDirectory;
                _projectName = projectName;

                // Only a successful open reaches the recent-files list.
                CommitRecentProjectFile();

                Refresh();
            }
            catch(Exception ex)
            {
                // Any failure in the dialogs, the directory listing, key loading or reading ends
                // here with an error message.
                var errorMessage = Utilities.FormatErrorMessage(ex);
                Logger.Log.Write(Verbosity.Error, errorMessage);
                var window = new DialogWindowModel();
                var view = new MessageViewModel(window);
                view.MessageType = MessageType.Error;
                view.Message = errorMessage;
                window.Show();
            }
        }

        private bool OnCloseProjectCommandCanExecute(object parameter) => _project != null;

        private void OnCloseProjectCommandExecuted(object parameter) => CloseProject();

        /// <summary>
        /// Returns the prompt result, and false keeps the current project open. The state is reset
        /// only when a project exists, and Refresh then empties the tree.
        /// </summary>
        private bool CloseProject()
        {
            Logger.Log.Write(Verbosity.Info, "Close project");

            // With no open project, or no modified one, the prompt returns true at once without
            // asking.
            var hasResult = PromptToSaveProject(MessageBoxButton.YesNoCancel);
            if(hasResult &&
                _project != null)
            {
                _projectKeys = null;

                _project = null;

                _projectDirectory = null;
                _projectName = null;
                _isProjectModified = false;

                _mainWindow.Title = Utilities.GetAssemblyTitle() + " V" + Utilities.GetAssemblyVersion();

                Refresh();
            }
            return hasResult;
        }

        private bool OnSaveProjectCommandCanExecute(object parameter) => _project != null && _isProjectModified;

        private void OnSaveProjectCommandExecuted(object parameter)
        {
            // Input errors block saving and are shown instead, and nothing is written.
            if(!PromptIfHasInputErrors())
                SaveProject();
        }

        private bool HasInputErrors
        {
            get
            {
                // Checks every node in the tree, including area and lock children, for a view
                // model with a non-empty Error.
                var hasInputErrors = TreeNodeViewModel.Descendants(Items).Any(x =>
                {
                    var viewModel = x.Tag as ViewModelBase;
                    return viewModel != null && !string.IsNullOrEmpty(viewModel.Error);
                });
                if(hasInputErrors)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Each failing node adds, in tree order, a blank line, its tree text followed by a colon,
        /// and its error text.
        /// </summary>
        internal string GetInputErrors()
        {
            var sb = new StringBuilder();
            foreach(var item in TreeNodeViewModel.Descendants(Items))
            {
                var viewModel = item.Tag as ViewModelBase;
                if(viewModel != null &&
                    !string.IsNullOrEmpty(viewModel.Error))
                {
                    sb.AppendLine();
                    sb.AppendLine(item.Text + ":");
                    sb.AppendLine(viewModel.Error);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true when errors were shown, which tells the caller to stop.
        /// </summary>
        private bool PromptIfHasInputErrors()
        {
            if(HasInputErrors)
            {
                Logger.Log.Write(Verbosity.Info, "Prompt if has input errors");

                var dialogWindow = new DialogWindowModel();
                var errorView = new MessageViewModel(dialogWindow);
                errorView.MessageType = MessageType.Warning;
                errorView.Message = string.Format(Properties.Resources.PleaseFixInputErrors, GetInputErrors());
                dialogWindow.Show();

                Logger.Log.Write(Verbosity.Info, "Close warning window");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the caller may go on: there is nothing to save, the user declined to
        /// save, or the save succeeded. Returns false when the dialog is cancelled, input errors
        /// are shown, or saving fails.
        /// </summary>
        internal bool PromptToSaveProject(MessageBoxButton messageBoxButton)
        {
            // Prompt to save changes
            if(_project != null &&
                _isProjectModified)
            {
                Logger.Log.Write(Verbosity.Info, "Prompt to save project");

                // MessageBoxResult starts at Cancel. Show yields true for yes or OK, false for no,
                // and null otherwise, as the branches below read it.
                var messageResult = new MessageWindowModel
                {
                    Title = $"{Properties.Resources.SaveProject} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}",
                    Message = string.Format(Properties.Resources.WouldYouLikeToSaveProject, _projectName),
                    MessageBoxButton = messageBoxButton,
                    MessageBoxImage = MessageBoxImage.Question,
                    MessageBoxResult = MessageBoxResult.Cancel
                }.Show();

                Logger.Log.Write(Verbosity.Info, "messageBoxButton={0}, result={1}", messageBoxButton, messageResult.ToString());

                if(messageResult == true)
                {
                    if(PromptIfHasInputErrors())
                        return false;

                    return SaveProject();
                }
                else if(messageResult == false)
                {
                    // Do nothing
                }
                else // null
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the project file was written.
        /// </summary>
        private bool SaveProject()
        {
            Logger.Log.Write(Verbosity.Info, "Save project");

            // A project without a folder, that is a new one, first asks for one; cancelling
            // returns false without saving.
            if(string.IsNullOrEmpty(_projectDirectory))
            {
                var window = new FolderBrowserWindowModel
                {
                    Title = Properties.Resources.ChooseProjectsFolderForSaveLabel,
                    NewFolderButtonVisible = false,
                    InitialDirectory = Environment.SpecialFolder.MyComputer,
                    Path = EnsureProjectsDirectory()
                };
                if(window.Show() != true)
                    return false;

                _projectDirectory = window.Path;
                // The chosen folder also becomes the remembered projects folder.
                SetProjectsDirectory(_projectDirectory);
            }

            try
            {
                // 1. Save project file with new SIGNATURE=true S2/R1.
                using(var projectFileStream = new FileStream(_projectDirectory + @"\" + _projectName + "-SIVCNConfig.xml", FileMode.Create))
                {
                    // ExportId goes up on every save. FileMode.Create means an existing project
                    // file is overwritten.
                    _project.ExportId++; // Increase project version
                    _project.LastChangedTime = DateTime.Now.ToUniversalTime();
                    _project.SignatureCreator = "SIVCNConfig";
                    // With the full key set, the file is written with SKey2 and RKey1, the pair
                    // the open code tries second; otherwise it is written without keys.
                    if(_projectKeys.HasAllKeys())
                        AreaConfig2Serializer.Serialize(projectFileStream, _project, _projectKeys.SKey2, _projectKeys.RKey1);
                    else
                        AreaConfig2Serializer.Serialize(projectFileStream, _project, null, null);
                }

                // After a successful write, the config view model is pointed at the project again
                // and every bold marker left by added nodes is cleared.
                foreach(var treeNodeView in TreeNodeViewModel.Descendants(Items))
                {
                    var configView = treeNodeView.Tag as ConfigViewModel;
                    if(configView != null)
                        configView.Target = _project;

                    treeNodeView.IsTextBold = false;
                }

                // Clearing the flag enables Send and disables Save.
                _isProjectModified = false;

                RefreshCommands();

                return true;
            }
            catch(Exception ex)
            {
                // A failed write shows the error and leaves the modified flag set.
                var errorMessage = Utilities.FormatErrorMessage(ex);
                Logger.Log.Write(Verbosity.Error, errorMessage);
                var window = new DialogWindowModel();
                var view = new MessageViewModel(window);
                view.MessageType = MessageType.Error;
                view.Message = errorMessage;
                window.Show();
            }
            return false;
        }

        /// <summary>
        /// Send is only offered for an open project with no unsaved changes.
        /// </summary>
        private bool OnSendCommandCanExecute(object parameter) => _project != null && !_isProjectModified;

        private void OnSendCommandExecuted(object parameter)
        {
        }

        /// <summary>
        /// The command parameter is the text of a number. 0 is enabled while RKey2 is unset; 1 is
        /// enabled only once RKey2 is set and SKey2 is not, so key file 0 is loaded before key file
        /// 1. Any other number is always enabled.
        /// </summary>
        private bool OnLoadKeyCommandCanExecute(object parameter)
        {
            switch(int.Parse((string)parameter))
            {
                case 0:
                    if(_project == null ||
                        _projectKeys.RKey2.HasValue)
                    {
                        return false;
                    }
                    break;
                case 1:
                    if(_project == null ||
                        !_projectKeys.RKey2.HasValue ||
                        _projectKeys.SKey2 != null)
                    {
                        return false;
                    }
                    break;
            }
            return true;
        }

        private void OnLoadKeyCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Load key 2 {0}", parameter);

            // The key file is copied under _projectDirectory, which a new project only gets on its
            // first save, so such a project is saved first, as the Save command does.
            if(string.IsNullOrEmpty(_projectDirectory) && (PromptIfHasInputErrors() || !SaveProject()))
                return;

            var key = int.Parse((string)parameter);

            // The key folder browser starts in the project folder.
            var window = new FolderBrowserWindowModel
            {
                Title = Properties.Resources.ChooseKeysFolderForLoadLabel,
                NewFolderButtonVisible = false,
                InitialDirectory = Environment.SpecialFolder.MyComputer,
                Path = _projectDirectory
            };
            if(window.Show() != true)
                return;

            // The key folder also becomes the remembered projects folder.
            SetProjectsDirectory(window.Path);

            bool hasChange = false;
            MessageType messageType = MessageType.Info;
            string message = null;
            try
            {
                switch(key)
                {
                    case 0:
                        {
                            // With folder D:\Proj, name Lobby and key folder E:\Keys, the file
                            // E:\Keys\Lobby-SIVCNPublicKey2.xml is copied to
                            // D:\Proj\Lobby-SIVCNPublicKey2.xml and then loaded from the
                            // D:\Proj\Lobby prefix.
                            var targetPrefix = _projectDirectory + "\\" + _projectName;
                            var sourceKeyFileName = window.Path + "\\" + _projectName + "-SIVCNPublicKey2.xml";
                            var targetKeyFileName = targetPrefix + "-SIVCNPublicKey2.xml";
                            // Picking the project folder itself skips the copy. The comparison is
                            // ordinal, so paths that differ only in case count as different.
                            // File.Copy without overwrite throws when the target exists, and that
                            // error is shown below.
                            if(sourceKeyFileName != targetKeyFileName)
                            {
                                File.Copy(sourceKeyFileName, targetKeyFileName);
                            }
                            _projectKeys.LoadPublicKey2(targetPrefix);

                            hasChange = true;

                            message = Properties.Resources.LoadedPublicKey2;
                            break;
                        }
                    case 1:
                        {
                            // Same steps as case 0, for the SIVCNSecretKey2 file.
                            var targetPrefix = _projectDirectory + "\\" + _projectName;
                            var sourceKeyFileName = window.Path + "\\" + _projectName + "-SIVCNSecretKey2.xml";
                            var targetKeyFileName = targetPrefix + "-SIVCNSecretKey2.xml";
                            if(sourceKeyFileName != targetKeyFileName)
                            {
                                File.Copy(sourceKeyFileName, targetKeyFileName);
                            }
                            _projectKeys.LoadSecretKey2(targetPrefix);

                            hasChange = true;

                            message = Properties.Resources.LoadedSecretKey2;
                            break;
                        }
                }
            }
            catch(Exception ex)
            {
                // Any failure, such as a missing source file, replaces the message with the
                // exception text.
                messageType = MessageType.Error;
                message = ex.ToString();
            }

            // Prompt to show keys
            if(message != null)
            {
                var messageWindow = new DialogWindowModel();
                var view = new MessageViewModel(messageWindow);
                view.MessageType = messageType;
                view.Message = message;
                messageWindow.Show();
            }

            // Commands are refreshed only after a successful load, since that changes what the key
            // commands allow.
            if(hasChange)
                RefreshCommands();
        }

        /// <summary>
        /// Nothing is enabled without a project. 0 is enabled while RKey1 is unset; 1 needs both
        /// RKey1 and RKey2 set and SKey1 still null. Any other number is enabled.
        /// </summary>
        private bool OnSaveKeyCommandCanExecute(object parameter)
        {
            if(_project == null)
                return false;

            switch(int.Parse((string)parameter))
            {
                case 0:
                    if(_projectKeys.RKey1.HasValue)
                        return false;
                    break;
                case 1:
                    if(!_projectKeys.RKey1.HasValue ||
                        !_projectKeys.RKey2.HasValue ||
                        _projectKeys.SKey1 != null)
                    {
                        return false;
                    }
                    break;
            }
            return true;
        }

        private void OnSaveKeyCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Save key 2 {0}", parameter);

            // Pending changes must be saved first, or there must be none. A cancel or a failed
            // save stops here.
            if(!PromptToSaveProject(MessageBoxButton.OKCancel))
                return;

            string information = null;

            var key = int.Parse((string)parameter);

            Logger.Log.Write(Verbosity.Info, "Prompt to create new public key");
            switch(key)
            {
                case 0: information = Properties.Resources.NewPublicKey1ToContinue; break;
                case 1: information = Properties.Resources.NewSecretKey1ToContinue; break;
            }
            // The user must confirm with OK, and Cancel is the starting result.
            var messageResult = new MessageWindowModel
            {
                Title = $"{Properties.Resources.SaveKey} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}",
                Message = information,
                MessageBoxButton = MessageBoxButton.OKCancel,
                MessageBoxImage = MessageBoxImage.Question,
                MessageBoxResult = MessageBoxResult.Cancel
            }.Show();

            Logger.Log.Write(Verbosity.Info, "result={0}", messageResult.ToString());

            if(messageResult != true)
                return;

            MessageType messageType = MessageType.Info;
            information = null;
            try
            {
                switch(key)
                {
                    case 0:
                        // The key is generated under the project folder and name prefix, for
                        // example D:\Proj\Lobby.
                        _projectKeys.GeneratePublicKey1(_projectDirectory + "\\" + _projectName);
                        information = Properties.Resources.SavedPublicKey1;
                        break;
                    case 1:
                        _projectKeys.GenerateSecretKey1(_projectDirectory + "\\" + _projectName);
                        information = Properties.Resources.SavedSecretKey1;
                        break;
                }
            }
            catch(Exception ex)
            {
                messageType = MessageType.Error;
                information = ex.ToString();
            }

            // Prompt to show keys
            if(information != null)
            {
                var messageWindow = new DialogWindowModel();
                var view = new MessageViewModel(messageWindow);
                view.MessageType = messageType;
                view.Message = information;
                messageWindow.Show();

                // Reached after both success and failure, so the key commands are re-evaluated
                // either way.
                RefreshCommands();
            }
        }

        /// <summary>
        /// Export needs project content bytes; a project without Content keeps the command
        /// disabled.
        /// </summary>
        private bool OnExportCommandCanExecute(object parameter) => _project != null && _project.Project.Content != null;

        private void OnExportCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Export {0}", parameter);

            // The suggested file name comes from the project data, and the dialog starts in the
            // projects folder.
            var window = new SaveFileWindowModel
            {
                Filter = string.Format("SmartIntego project files (*{0})|*{0}", ".ikp"),
                InitialDirectory = EnsureProjectsDirectory(),
                FileName = _project.Project.FileName
            };
            if(window.Show() != true)
                return;

            // Update projects folder
            SetProjectsDirectory(Path.GetDirectoryName(window.FileName));

            try
            {
                Logger.Log.Write(Verbosity.Trace, "Write SmartIntego project file. FileName={0}", window.FileName);
                // The stored bytes are written unchanged, and an existing file is replaced.
                File.WriteAllBytes(window.FileName, _project.Project.Content);
            }
            catch(Exception ex)
            {
                var messageWindow = new DialogWindowModel();
                var view = new MessageViewModel(messageWindow);
                view.MessageType = MessageType.Error;
                view.Message = ex.ToString();
                messageWindow.Show();
            }
        }

        private void OnExitCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Exit application");

            // Closing goes through the main window's normal close path, including its Closing
            // event. With no application or no main window, nothing happens.
            Application.Current?.MainWindow?.Close();
        }

        /// <summary>
        /// Enabled when any of the four keys is set.
        /// </summary>
        private bool OnResetKeysCommandCanExecute(object parameter) => _project != null && (_projectKeys.RKey1 != null || _projectKeys.RKey2 != null || _projectKeys.SKey1 != null || _projectKeys.SKey2 != null);

        private void OnResetKeysCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Reset public and secret keys");

            // No is the starting result, so the reset only runs after an explicit Yes.
            var messageResult = new MessageWindowModel
            {
                Title = $"{Properties.Resources.ResetKeys} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}",
                Message = Properties.Resources.AreYouSureToReset,
                MessageBoxButton = MessageBoxButton.YesNo,
                MessageBoxImage = MessageBoxImage.Question,
                MessageBoxResult = MessageBoxResult.No
            }.Show();

            Logger.Log.Write(Verbosity.Info, "result={0}", messageResult.ToString());

            if(messageResult != true)
                return;

            // Keys are cleared under the project prefix, and the project is marked modified, so it
            // must be saved again before Send is enabled.
            _projectKeys.Clear(_projectDirectory + "\\" + _projectName);
            SetAndRefreshModified();
        }

        /// <summary>
        /// Adding is possible on the Areas node, which adds an area, or on an area node, which adds
        /// a lock.
        /// </summary>
        private bool OnAddNodeCommandCanExecute(object parameter)
        {
            return _project != null &&
                _selectedTreeNodeView != null &&
                (
                    Equals(_selectedTreeNodeView.Tag, AreasTag) ||
                    _selectedTreeNodeView.Tag is AreaViewModel
                );
        }

        private void OnAddNodeCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Add node");

            if(Equals(_selectedTreeNodeView.Tag, AreasTag))
            {
                // Add AreaItem
                var area = new AreaItem2();
                // The new area's id comes from NewId over the existing area ids, and its name is
                // built from that id.
                area.AreaId = _project.Areas.Select(x => x.AreaId).NewId();
                area.Name = string.Format(Properties.Resources.AreaNameItem, area.AreaId);
                _project.Areas.Add(area);

                // Add TreeNodeViewModel
                var areaTreeNodeView = new TreeNodeViewModel
                {
                    ImageUri = "pack://application:,,,/SmartIntego;component/Resources/Images/LockSectorNode.png",
                    Text = string.Format(Properties.Resources.AreaItem, area.Name)
                };

                areaTreeNodeView.Tag = new AreaViewModel(_mainWindow, _selectedTreeNodeView, areaTreeNodeView) { Target = area };

                _selectedTreeNodeView.Children.Add(areaTreeNodeView);
                // Bold marks the node as unsaved until SaveProject clears it.
                areaTreeNodeView.IsTextBold = true;

                SetAndRefreshModified();
            }
            else if(_selectedTreeNodeView.Tag is AreaViewModel)
            {
                var area = ((AreaViewModel)_selectedTreeNodeView.Tag).Target;

                // Add LockItem
                var locks = area.Locks;
                var @lock = new LockItem2();
                // Lock ids are drawn from the locks of this area only, while the name combines the
                // area id and the lock id.
                @lock.LockId = locks.Select(x => x.LockId).NewId();
                @lock.Name = string.Format(Properties.Resources.LockNameItem, area.AreaId, @lock.LockId);

                // Find DoorCode
                string doorCode = null;
                // Door codes are collected from all locks in all areas of the project reached
                // through the main window. The query is lazy, so it is re-read on each loop pass,
                // and the new lock is not in it yet.
                var doorCodes = _mainWindow.View.Project.Areas.SelectMany(x => x.Locks).Select(x => x.DoorCode);
                // Candidates start at the lock id and count up until the formatted code for this
                // area and number is unused. If the code for area 2 and number 3 exists, the one
                // for number 4 is tried next.
                for(int i = @lock.LockId; i < int.MaxValue; i++)
                {
                    doorCode = string.Format(Properties.Resources.LockDoorCodeItem, area.AreaId, i);
                    if(doorCodes.All(x => !string.Equals(x, doorCode, StringComparison.InvariantCulture)))
                        break;
                }

                @lock.DoorCode = doorCode;
                locks.Add(@lock);

                // Add TreeNodeViewModel
                var lockTreeNodeView = new TreeNodeViewModel
                {
                    ImageUri = GetLockStateImageUri(@lock.State),
                    Text = string.Format(Properties.Resources.LockItem, @lock.Name)
                };

                // The lock view model receives the selected area node as its parent.
                lockTreeNodeView.Tag = new LockViewModel(_mainWindow, _selectedTreeNodeView, lockTreeNodeView) { AreaItem2 = area, Target = @lock };

                _selectedTreeNodeView.Children.Add(lockTreeNodeView);
                lockTreeNodeView.IsTextBold = true;

                SetAndRefreshModified();
            }
        }

        private bool OnDeleteNodeCommandCanExecute(object parameter)
        {
            if(_project == null ||
                _selectedTreeNodeView == null)
            {
                return false;
            }

            if(!(_selectedTreeNodeView.Tag is AreaViewModel) &&
                !(_selectedTreeNodeView.Tag is LockViewModel))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only area and lock nodes reach here; the confirmation text names which kind is being
        /// deleted.
        /// </summary>
        private void OnDeleteNodeCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Prompt to delete node");

            var messageResult = new MessageWindowModel
            {
                Title = $"{Properties.Resources.DeleteNode} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}",
                Message = string.Format("Would you like to delete selected {0}?", _selectedTreeNodeView.Tag is LockViewModel ? "lock" : "area"),
                MessageBoxButton = MessageBoxButton.OKCancel,
                MessageBoxImage = MessageBoxImage.Question,
                MessageBoxResult = MessageBoxResult.Cancel
            }.Show();

            Logger.Log.Write(Verbosity.Info, "result={0}", messageResult.ToString());

            if(messageResult != true)
                return;

            if(_selectedTreeNodeView.Tag is AreaViewModel)
            {
                // An area node is removed from the Areas node's children, and the area, together
                // with its locks, is removed from the project.
                var areaTreeNodeView = _selectedTreeNodeView;

                // Remove from TreeNodeViewModel
                Items.First(x => Equals(x.Tag, AreasTag))
                    .Children.Remove(areaTreeNodeView);

                // Remove from project
                var area = ((AreaViewModel)areaTreeNodeView.Tag).Target;

                _project.Areas.Remove(area);

                SetAndRefreshModified();
            }
            else if(_selectedTreeNodeView.Tag is LockViewModel)
            {
                var lockTreeNodeView = _selectedTreeNodeView;

                // The owning area node is found by searching every area node for one that holds
                // this lock node by reference.
                var areaTreeNodeView = Items.First(x => Equals(x.Tag, AreasTag)).Children.First(x => x.Children.Any(y => object.ReferenceEquals(y, lockTreeNodeView)));

                // Remove from TreeNodeViewModel
                areaTreeNodeView.Children.Remove(lockTreeNodeView);

                // Remove from project
                var area = ((AreaViewModel)areaTreeNodeView.Tag).Target;
                var @lock = ((LockViewModel)lockTreeNodeView.Tag).Target;

                area.Locks.Remove(@lock);

                SetAndRefreshModified();
            }
        }

        private void OnAboutCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Show about dialog");

            var window = new DialogWindowModel();
            var view = new AboutViewModel(window);
            window.Show();
        }

        /// <summary>
        /// Maps each lock state to its tree icon; any other value gets the unknown icon.
        /// </summary>
        internal string GetLockStateImageUri(LockItemState2 lockItemState2)
        {
            switch(lockItemState2)
            {
                case LockItemState2.New: return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeNetNew.png";
                case LockItemState2.Default: return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNode.png";
                case LockItemState2.Progammed: return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodePrgOk.png";
                case LockItemState2.Error: return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodePrgError.png";
                case LockItemState2.BatteryWarning: return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeBatteryWarning.png";
                case LockItemState2.Deactivated: return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeNetDeleted.png";

                default: return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeUnknown.png";
            }
        }

        internal string GetLockDeviceDataStateImageUri(int lockDeviceItemState2)
        {
            // A flag combination shows only one icon, chosen in the order Error, BatteryWarning,
            // Deactivated, Programmed, so Error plus Programmed shows the error icon. With none of
            // these flags set, the result is null.
            if((lockDeviceItemState2 & (int)LockDeviceItemState2.Error) != 0) return "pack://application:,,,/SmartIntego;component/Resources/Images/Error.png";
            else if((lockDeviceItemState2 & (int)LockDeviceItemState2.BatteryWarning) != 0) return "pack://application:,,,/SmartIntego;component/Resources/Images/BatteryWarning.png";
            else if((lockDeviceItemState2 & (int)LockDeviceItemState2.Deactivated) != 0) return "pack://application:,,,/SmartIntego;component/Resources/Images/Deactivated.png";
            else if((lockDeviceItemState2 & (int)LockDeviceItemState2.Progammed) != 0) return "pack://application:,,,/SmartIntego;component/Resources/Images/Ok.png";

            return null;
        }

        /// <summary>
        /// States not listed here fall back to the enum's own name.
        /// </summary>
        internal string GetLockState(LockItemState2 lockItemState2)
        {
            switch(lockItemState2)
            {
                case LockItemState2.New: return Properties.Resources.New;
                case LockItemState2.Default: return Properties.Resources.NotProgrammed;
                case LockItemState2.Progammed: return Properties.Resources.Ok;
                case LockItemState2.Error: return Properties.Resources.ProgrammingError;
                case LockItemState2.BatteryWarning: return Properties.Resources.BatteryWarning;
                case LockItemState2.Deactivated: return Properties.Resources.Deactivated;
                default: return lockItemState2.ToString();
            }
        }

        internal string GetLockDeviceDataState(int lockDeviceItemState2)
        {
            // Every set flag adds its text in a fixed order, joined by a comma and a space. Error
            // plus BatteryWarning gives the error text, then ", ", then the battery warning text.
            // With none set, the raw number is returned, so 0 gives "0".
            var sb = new StringBuilder();
            if((lockDeviceItemState2 & (int)LockDeviceItemState2.Error) != 0) sb.Append(Properties.Resources.Error);
            if((lockDeviceItemState2 & (int)LockDeviceItemState2.BatteryWarning) != 0)
            {
                if(sb.Length > 0)
                    sb.Append(", ");
                sb.Append(Properties.Resources.BatteryWarning);
            }
            if((lockDeviceItemState2 & (int)LockDeviceItemState2.Deactivated) != 0)
            {
                if(sb.Length > 0)
                    sb.Append(", ");
                sb.Append(Properties.Resources.Deactivated);
            }
            if((lockDeviceItemState2 & (int)LockDeviceItemState2.Progammed) != 0)
            {
                if(sb.Length > 0)
                    sb.Append(", ");
                sb.Append(Properties.Resources.Programmed);
            }

            if(sb.Length > 0)
                return sb.ToString();

            return lockDeviceItemState2.ToString();
        }

        /// <summary>
        /// Returns the remembered projects folder if it is a valid rooted path, or else a default
        /// folder under the common documents folder. The result goes through
        /// Utilities.EnsureDirectory before it is returned.
        /// </summary>
        private static string EnsureProjectsDirectory()
        {
            var directory = Settings.Default.ProjectsDirectory;
            try
            {
                // GetFullPath is called only to validate. A null or malformed setting throws, and
                // a relative one is rejected; both fall back to the default.
                Path.GetFullPath(directory);
                if(!Path.IsPathRooted(directory))
                    directory = null;
            }
            catch(Exception)
            {
                directory = null;
            }

            if(string.IsNullOrEmpty(directory))
                directory = Utilities.FormatPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "BraraTo", "SmartIntego");

            Utilities.EnsureDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Stores the folder through Utilities.FormatPath; EnsureProjectsDirectory reads it back
        /// for the next dialog.
        /// </summary>
        internal void SetProjectsDirectory(string projectsDirectory) => Settings.Default.ProjectsDirectory = Utilities.FormatPath(projectsDirectory);

        #endregion
    }
}
