/*
 * Manages project files on disk. It picks and checks a projects directory, builds new projects in
 * memory, and loads, saves and closes packed project files. Each open project owns a private temp
 * directory, which ProjectPackager unpacks into and packs from, plus a lock file stream opened at
 * load and released by Close. Load, Save and SaveAs do their work on a background task while the
 * calling thread pumps application events until the task ends. Their progress reports are posted
 * to the caller's synchronization context to raise ProgressChanged. A background failure reaches
 * the caller as the inner exception of the task's AggregateException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SmartIntego.Properties;

namespace SmartIntego
{
    // ReSharper disable once InconsistentNaming
    public sealed class ProjectService : ServiceBase
    {
        /// <summary>
        /// Load, Save and SaveAs raise this through the scheduler captured from the caller's
        /// synchronization context. Create and Close raise it directly on the calling thread.
        /// Percentages run from 10 to 100, and userState is a resource string naming the running
        /// operation.
        /// </summary>
        public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged;

        private void OnProgressChanged(int progressPercentage, object userState)
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot cause a NullReferenceException. The trace line is written only
            // when someone is subscribed.
            System.ComponentModel.ProgressChangedEventHandler progressChanged = ProgressChanged;
            if (progressChanged != null)
            {
                Logger.Log.Write(Verbosity.Trace, "progressPercentage={0}, userState=\"{1}\"",
                    progressPercentage, userState);

                progressChanged(this,
                    new System.ComponentModel.ProgressChangedEventArgs(
                        progressPercentage, userState));
            }
        }

        /// <summary>
        /// Returns the configured directory when IsProjectsDirectoryValid accepts it. Otherwise it
        /// returns the machine's common documents folder plus two fixed subfolders. The fallback is
        /// neither validated nor created here, and the setting is left unchanged. For example, an
        /// empty setting or one on a removable drive yields the fallback path.
        /// </summary>
        public string GetProjectsDirectory()
        {
            string projectsDirectory = Settings.Default.ProjectsDirectory;
            if (!IsProjectsDirectoryValid(projectsDirectory))
            {
                projectsDirectory = Utilities.FormatPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                    "BraraTo", "SmartIntego");
            }
            return projectsDirectory;
        }

        public string EnsureProjectsDirectory()
        {
            // The directory is resolved by GetProjectsDirectory and then created if needed, so
            // callers get a path that exists.
            var projectsDirectory = GetProjectsDirectory();
            Utilities.EnsureDirectory(projectsDirectory);
            return projectsDirectory;
        }

        internal void SetProjectsDirectory(string projectsDirectory)
        {
            // An invalid path is ignored without error and the stored setting keeps its old value.
            // A valid path is stored in the form FormatPath normalizes it to.
            if (IsProjectsDirectoryValid(projectsDirectory))
            {
                Settings.Default.ProjectsDirectory = Utilities.FormatPath(projectsDirectory);
            }
        }

        /// <summary>
        /// Accepts only rooted, non-UNC paths whose root is a drive present right now and not
        /// removable. For example, "Projects" (relative) gives false, "\\server\share" (UNC) gives
        /// false, and "E:\Data" where E: is a USB stick gives false. Any exception, such as from
        /// null, empty or invalid characters, also gives false.
        /// </summary>
        private bool IsProjectsDirectoryValid(string projectsDirectory)
        {
            try
            {
                // The result is discarded. The call is there so that malformed paths throw and
                // land in the catch below.
                Path.GetFullPath(projectsDirectory);

                if (Path.IsPathRooted(projectsDirectory) && !new Uri(projectsDirectory).IsUnc)
                {
                    string pathRoot = Path.GetPathRoot(projectsDirectory);
                    var drives = DriveInfo.GetDrives();
                    // Path.GetPathRoot returns the same form as DriveInfo.Name, for example "D:\"
                    // for both, but keeps the letter's case, so "d:\" is compared without case.
                    if (!drives.Any(x => string.Equals(x.Name, pathRoot, StringComparison.OrdinalIgnoreCase)))
                        return false;

                    // This is a second pass over the same drives, rejecting a root that exists but
                    // belongs to a removable drive.
                    if (drives.Any(x => string.Equals(x.Name, pathRoot, StringComparison.OrdinalIgnoreCase) && x.DriveType == DriveType.Removable))
                        return false;
                }
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private string GetProjectDirectory(string projectFileName)
        {
            // The directory part of a full file name, for example "C:\P\Plant.ikp" gives "C:\P".
            // Load and SaveAs use it to set the project's Directory.
            return Path.GetDirectoryName(projectFileName);
        }

        private string GetTempProjectDirectory(string projectName)
        {
            // Each call yields a new folder under the system temp path: two fixed subfolders, the
            // trimmed project name, then a random name. Two open projects with the same name
            // therefore never share a temp directory. Path.GetTempPath ends with a separator,
            // which is why plain concatenation is used.
            return Path.GetTempPath() + Utilities.FormatPath("BraraTo", "SmartIntego", projectName.Trim(), Path.GetRandomFileName());
        }

        public string GetProjectName(string projectFileName)
        {
            // For example, "C:\P\Plant.ikp" gives "Plant". This means a renamed file opens as a
            // project with the new name.
            return Path.GetFileNameWithoutExtension(projectFileName);
        }

        public string GetProjectFileName(string projectDirectory, string projectName, bool isProjectTemplate)
        {
            // Templates get ".ikt" and projects get ".ikp". For example, ("C:\P", "Plant", false)
            // builds a path to Plant.ikp in C:\P.
            return Utilities.FormatPath(projectDirectory, projectName + (isProjectTemplate ? ".ikt" : ".ikp"));
        }

        public bool IsProjectFileNameValid(string projectFileName)
        {
            string fileExt = Path.GetExtension(projectFileName);
            // The comparison is exact and case-sensitive, so "Plant.IKP" is rejected.
            return fileExt == ".ikp" || fileExt == ".ikt";
        }

        public string GetProjectAndTemplateExtFilter()
        {
            // Resources.ProjectFiles is a format string whose single placeholder receives the
            // extension list.
            return string.Format(Resources.ProjectFiles, ".ikp;*.ikt");
        }

        public string GetProjectExtFilter(bool isProjectTemplate)
        {
            return string.Format(Resources.ProjectFiles, isProjectTemplate ? ".ikt" : ".ikp");
        }

        /// <summary>
        /// Builds a new project in memory only. Its Directory is null because no file exists yet,
        /// and IsModified is true so it reads as unsaved. Content gets a fresh GUID id and two
        /// independent sid/sid-ext pairs. It also gets one card configuration, one lock sector and
        /// one second-set card configuration, each with Id 1. spwd must be non-empty, but spwd2 is
        /// stored unchecked and may be null. Argument errors throw, while an IOException is logged
        /// and yields null.
        /// </summary>
        public Project Create(string projectName, SecureString projectPwd, byte[] spwd, byte[] spwd2)
        {
            // An empty name also raises ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(projectName))
                throw new ArgumentNullException("projectName");

            if (projectPwd == null)
                throw new ArgumentNullException("projectPwd");

            if (projectPwd.Length == 0)
                throw new ArgumentException("projectPwd");

            if (spwd == null)
                throw new ArgumentNullException("spwd");

            if (spwd.Length == 0)
                throw new ArgumentException("spwd");

            try
            {
                Logger.Log.Write(Verbosity.Trace, "projectName=\"{0}\", projectPwd=\"*\"",
                    projectName);

                OnProgressChanged(10, Resources.NewProject);

                // The Directory is null at this point. Only the temp directory is assigned, and it
                // is created once the content has been built.
                Project project = new Project(projectName, projectPwd, null, GetTempProjectDirectory(projectName));
                project.Content = new ProjectContent();
                project.Content.Id = Guid.NewGuid().ToByteArray();
                project.Content.Sid = Utilities.NewSid();
                project.Content.SidExt = Utilities.NewSidExt();
                project.Content.NetId = 1;
                project.Content.Spwd = spwd;
                project.Content.CardCfgs.Add(new CardCfg() { Id = 1, Name = string.Format(Resources.CardCfgItemName, 1) });
                project.Content.LockSectors.Add(new LockSector() { Id = 1, Name = string.Format(Resources.SectorItemName, 1) });
                project.Content.Sid2 = Utilities.NewSid();
                project.Content.SidExt2 = Utilities.NewSidExt();
                project.Content.Spwd2 = spwd2;
                project.Content.CardCfgs2.Add(new CardCfg2() { Id = 1, Name = string.Format(Resources.CardCfgItemName, 1) });
                project.IsModified = true;

                Utilities.EnsureDirectory(project.TempDirectory);

                OnProgressChanged(100, Resources.NewProject);

                Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Pwd=\"*\", Mod={1}, Dir=\"{2}\", TmpDir=\"{3}\"",
                    project.Name, project.IsModified, project.Directory, project.TempDirectory);
                return project;
            }
            catch (IOException ex)
            {
                Logger.Log.Write(Verbosity.Error, "Cannot create project. {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Releases the project's disk resources without saving, so unsaved changes are dropped. A
        /// failure to delete the temp directory is only logged, so the lock file is still released
        /// afterwards.
        /// </summary>
        public void Close(Project project)
        {
            if (project == null)
                throw new ArgumentNullException("project");

            Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Pwd=\"{1}\", Mod={2}, Dir=\"{3}\", TmpDir=\"{4}\"",
                project.Name, project.Pwd != null ? "*" : null, project.IsModified, project.Directory, project.TempDirectory);

            OnProgressChanged(10, Resources.CloseProject);

            try
            {
                // Make sure project temp directory is deleted
                if (Directory.Exists(project.TempDirectory))
                    Directory.Delete(project.TempDirectory, true);
            }
            catch (Exception ex)
            {
                Logger.Log.Write(Verbosity.Error, "Cannot delete project temp directory. {0}", ex.ToString());
            }

            // Make sure project lock file is closed/deleted
            DeleteLckFile(project.LckStream);
            // Clearing the stream means a second Close passes null to DeleteLckFile, which then
            // does nothing.
            project.LckStream = null;

            OnProgressChanged(100, Resources.CloseProject);
        }

        /// <summary>
        /// Opens an existing project file. projectPwdHint is changed only when loading fails with a
        /// CryptographicException and the temp directory already holds a Config.txt. In every other
        /// case the caller's value stays as it was. This method must run on a thread with a
        /// synchronization context.
        /// </summary>
        public Project Load(string projectFileName, SecureString projectPwd, ref string projectPwdHint)
        {
            if (string.IsNullOrEmpty(projectFileName))
                throw new ArgumentNullException("projectFileName");

            if (projectPwd == null)
                throw new ArgumentNullException("projectPwd");

            if (projectPwd.Length == 0)
                throw new ArgumentException("projectPwd");

            Logger.Log.Write(Verbosity.Trace, "projectFileName=\"{0}\", projectPwd=\"*\"",
                projectFileName);

            Project project = null;

            // TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException
            // when the calling thread has no synchronization context.
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // The worker assigns the captured project variable. This lets the catch block below
            // reach its TempDirectory even after a failure.
            var task = Task.Factory.StartNew(() =>
            {
                // Worker threads do not inherit the application's UI culture by themselves, so it
                // is applied here before any resource string or exception text is produced.
                App.ApplyCurrentCultureForThread();

#region Load

                // Progress is posted as a separate task on the UI scheduler without waiting. These
                // callbacks run only while the calling thread processes events in the loop below.
                Task.Factory.StartNew(
                    () => OnProgressChanged(10, Resources.OpenProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

                var projectName = GetProjectName(projectFileName);
                project = new Project(projectName, projectPwd, GetProjectDirectory(projectFileName), GetTempProjectDirectory(projectName));

                Logger.Log.Write(Verbosity.Trace, "Loading project. Name=\"{0}\", Pwd=\"*\", Mod={1}, Dir=\"{2}\", TmpDir=\"{3}\"",
                    project.Name, project.IsModified, project.Directory, project.TempDirectory);

                Utilities.EnsureDirectory(project.TempDirectory);

                Task.Factory.StartNew(
                    () => OnProgressChanged(30, Resources.OpenProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

                // Unpacking needs the temp directory to exist, which is why EnsureDirectory runs
                // first. A wrong password or a damaged file ends the task here with the exception
                // raised by Unpack.
                project.Content = ProjectPackager.Unpack(projectFileName, project.TempDirectory, projectPwd);
                project.IsModified = false;

                Task.Factory.StartNew(
                    () => OnProgressChanged(80, Resources.OpenProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

#endregion

                // Validation runs on the freshly unpacked content before any workflow rule is
                // checked.
                project.Validate();

                // In workflow modes 0 and 1, a file whose content belongs only to the other
                // workflow is rejected. Online content means CenNodes is non-empty, and VCN
                // content means AreaConfig2 has areas. SelectedWorkflow 0 rejects a file with VCN
                // content only, and SelectedWorkflow 1 rejects a file with online content only.
                // Files with both kinds, or neither, pass.
                if (Settings.Default.WorkflowMode < 2)
                {
                    bool hasOnlineContent = project.Content.CenNodes != null && project.Content.CenNodes.Any();
                    bool hasVcnContent = project.Content.AreaConfig2 != null && project.Content.AreaConfig2.Areas.Any();

                    if (Settings.Default.SelectedWorkflow == 0 && !hasOnlineContent && hasVcnContent)
                    {
                        throw new Exception(Resources.TheProjectFileContainsVcnContent);
                    }
                    else if (Settings.Default.SelectedWorkflow == 1 && hasOnlineContent && !hasVcnContent)
                    {
                        throw new Exception(Resources.TheProjectFileContainsOnlineContent);
                    }
                }

                // The lock is taken last, so only a project that passed validation and the
                // workflow check holds a lock file. If another instance holds it, EnsureLckFile
                // throws FileLoadException and the load fails.
                Task.Factory.StartNew(
                    () => OnProgressChanged(90, Resources.OpenProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

                // Open a stream to the project lock file. The lock file will be automatically
                // closed/deleted once the project is closed/saved or when the application exits.
                project.LckStream = EnsureLckFile(projectFileName + ".lck");

                Task.Factory.StartNew(
                    () => OnProgressChanged(100, Resources.OpenProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);
            });

            try
            {
                // Wait(0) returns at once. The loop therefore keeps the UI responsive and lets the
                // posted progress callbacks run. A faulted task makes Wait throw an
                // AggregateException, which ends the loop.
                do
                {
                    Utilities.ProcessAppEvents();
                }
                while (!task.Wait(0));
            }
            catch(AggregateException ex)
            {
                // Only a cryptographic failure triggers the hint lookup. project was assigned
                // before Unpack ran, so its temp directory is known here.
                if (ex.InnerException is CryptographicException)
                {
                    try
                    {
                        // Try to get the project hint if any
                        string projectPwdHintFileName = Utilities.FormatPath(project.TempDirectory, "Config.txt");
                        // Config.txt is read with Encoding.Default, the system code page, to match
                        // how SaveAs writes it. Any error while reading is swallowed so that the
                        // original exception is still the one rethrown.
                        if (File.Exists(projectPwdHintFileName))
                            projectPwdHint = File.ReadAllText(projectPwdHintFileName, Encoding.Default);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Callers receive the underlying exception type, such as CryptographicException or
                // FileLoadException, rather than the AggregateException wrapper.
                throw ex.InnerException;
            }

            Logger.Log.Write(Verbosity.Trace, "Project loaded. Name=\"{0}\"", project.Name);

            return project;
        }

        /// <summary>
        /// Writes the project back to the file built from its Directory, Name and template flag,
        /// which is the file it was loaded from or last saved as. It uses the same background task
        /// and event-pumping pattern as Load.
        /// </summary>
        public void Save(Project project, bool backupOldFile)
        {
            if (project == null)
                throw new ArgumentNullException("project");

            Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Pwd=\"{1}\", Mod={2}, Dir=\"{3}\", TmpDir=\"{4}\"",
                project.Name, project.Pwd != null ? "*" : null, project.IsModified, project.Directory, project.TempDirectory);

            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            var task = Task.Factory.StartNew(() =>
            {
                App.ApplyCurrentCultureForThread();

#region Save

                Task.Factory.StartNew(
                    () => OnProgressChanged(10, Resources.SaveProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

                project.Validate();

                Task.Factory.StartNew(
                    () => OnProgressChanged(40, Resources.SaveProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

                var projectFileName = GetProjectFileName(project.Directory, project.Name, project.IsProjectTemplate);

                // The backup path keeps the original extension, so Plant.ikp is copied to
                // Plant.ikp.bak. Each save overwrites the previous backup.
                if (backupOldFile && File.Exists(projectFileName))
                {
                    // Save a backup copy of the project file
                    File.Copy(projectFileName,
                        Path.ChangeExtension(projectFileName, project.IsProjectTemplate ? ".ikt.bak" : ".ikp.bak"),
                        true);
                }

                // Config.bpp is written into the temp directory before Pack reads that directory.
                // If this write fails, the error is only logged and the save continues.
                SaveConfigBppFile(project.TempDirectory, Utilities.ConvertToString(project.Pwd));

                ProjectPackager.Pack(projectFileName, project.TempDirectory, project.Content, project.Pwd);
                // IsModified is cleared only after Pack returns. If packing throws, the project
                // still reads as modified.
                project.IsModified = false;

                Task.Factory.StartNew(
                    () => OnProgressChanged(100, Resources.SaveProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

#endregion
            });

            try
            {
                do
                {
                    Utilities.ProcessAppEvents();
                }
                while (!task.Wait(0));
            }
            catch(AggregateException ex)
            {
                throw ex.InnerException;
            }

            Logger.Log.Write(Verbosity.Trace, "Project saved. Name=\"{0}\"",
                project.Name);
        }

        /// <summary>
        /// Saves under a new file name, and optionally with a new password. The project is
        /// re-initialized with the new name and directory, and its temp files are moved to a new
        /// temp directory. It is then packed to projectFileName. A non-null but empty password is
        /// rejected, while null is passed on to Initialize as it is.
        /// </summary>
        public void SaveAs(Project project, string projectFileName, bool backupOldFile, SecureString projectPwd = null)
        {
            if (project == null)
                throw new ArgumentNullException("project");

            if (string.IsNullOrEmpty(projectFileName))
                throw new ArgumentNullException("projectFileName");

            if (projectPwd != null && projectPwd.Length == 0)
                throw new ArgumentException("projectPwd");

            Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Pwd=\"*\", Mod={1}, NewFileName=\"{2}\", NewPwd=\"{3}\", Dir=\"{4}\", TmpDir=\"{5}\"",
                project.Name, project.IsModified, projectFileName, projectPwd != null ? "*" : null, project.Directory, project.TempDirectory);

            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            var task = Task.Factory.StartNew(() =>
            {
                App.ApplyCurrentCultureForThread();

#region SaveAs

                Task.Factory.StartNew(
                    () => OnProgressChanged(10, Resources.SaveProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

                // The old temp path is kept here because Initialize replaces TempDirectory.
                // Initialize's arguments are evaluated before it runs, so the new temp path is
                // built from the project's current name.
                string originalProjectTempDir = project.TempDirectory;

                // Relocate all project files to the new project temp dir and delete the original temp dir
                project.Initialize(GetProjectName(projectFileName), projectPwd, GetProjectDirectory(projectFileName),
                    GetTempProjectDirectory(project.Name));

                // Only top-level files are copied, and any existing files in the new temp
                // directory are overwritten. Subfolders of the old temp directory are deleted
                // along with it.
                if (Directory.Exists(originalProjectTempDir))
                {
                    Utilities.EnsureDirectory(project.TempDirectory);

                    var originalProjectFiles = Directory.GetFiles(originalProjectTempDir);
                    foreach(var originalProjectFileName in originalProjectFiles)
                    {
                        var originalProjectFileDestination = Utilities.FormatPath(project.TempDirectory, Path.GetFileName(originalProjectFileName));
                        File.Copy(originalProjectFileName, originalProjectFileDestination, true);
                    }

                    Directory.Delete(originalProjectTempDir, true);
                }

                // Make sure the project hint still exists
                if (!string.IsNullOrEmpty(project.PwdHint))
                {
                    // If the moved files lack Config.txt, it is rewritten from PwdHint. This way
                    // the packed file still carries the hint that Load reads after a failed
                    // decryption.
                    string projectPwdHintFileName = Utilities.FormatPath(project.TempDirectory, "Config.txt");
                    if (!File.Exists(projectPwdHintFileName))
                        File.WriteAllText(projectPwdHintFileName, project.PwdHint, Encoding.Default);
                }

                SaveConfigBppFile(project.TempDirectory, Utilities.ConvertToString(project.Pwd));

                Task.Factory.StartNew(
                    () => OnProgressChanged(30, Resources.SaveProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

                project.Validate();

                // Here the backup is taken of the target file, which may be a different file from
                // the one the project was loaded from.
                if (backupOldFile && File.Exists(projectFileName))
                {
                    // Save a backup copy of the project file
                    File.Copy(projectFileName,
                        Path.ChangeExtension(projectFileName, project.IsProjectTemplate ? ".ikt.bak" : ".ikp.bak"),
                        true);
                }

                Task.Factory.StartNew(
                    () => OnProgressChanged(60, Resources.SaveProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

                // Packing happens only after the backup copy exists, so an existing target file is
                // overwritten with a backup already in place.
                ProjectPackager.Pack(projectFileName, project.TempDirectory, project.Content, project.Pwd);
                project.IsModified = false;

                Task.Factory.StartNew(
                    () => OnProgressChanged(100, Resources.SaveProject),
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.None,
                    uiScheduler);

#endregion
            });

            try
            {
                do
                {
                    Utilities.ProcessAppEvents();
                }
                while (!task.Wait(0));
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }

            Logger.Log.Write(Verbosity.Trace, "Project saved as. Name=\"{0}\", NewFileName=\"{1}\"",
                project.Name, projectFileName);
        }

        internal void CreateDump(Project project)
        {
            if (project == null)
                throw new ArgumentNullException("project");

            // Writes Dump() to Config.dmp in the temp directory, replacing any earlier dump there.
            System.IO.File.WriteAllText(Utilities.FormatPath(project.TempDirectory, "Config.dmp"), project.Dump());
        }

        /// <summary>
        /// Writes the project's area configuration, with the saved project file embedded, for the
        /// area configuration tool: encrypted with secret key 1 and signed with key 2 when all keys
        /// are there, which the tool reads with its secret key 1 and public key 2.
        /// </summary>
        internal void ExportAreaConfig2(Project project, string fileName)
        {
            // The project's own configuration object is changed in place. ExportId goes up by one
            // on every call, and ExportTime and LastChangedTime get the same UTC instant. None of
            // this sets IsModified.
            AreaConfig2 config = project.Content.AreaConfig2;
            config.ExportId++;
            config.ExportTime = DateTime.Now.ToUniversalTime();
            config.LastChangedTime = config.ExportTime;
            config.SignatureCreator = "SmartIntego";

            // What gets embedded is the project file as last saved on disk, not the in-memory
            // content. For a project never saved, or whose file is missing, the Project fields
            // keep their earlier values.
            string projectFileName = !string.IsNullOrEmpty(project.Directory) ? GetProjectFileName(project.Directory, project.Name, project.IsProjectTemplate) : null;
            if (projectFileName != null && File.Exists(projectFileName))
            {
                config.Project.FileName = Path.GetFileName(projectFileName);
                config.Project.LastChangeTime = File.GetLastWriteTimeUtc(projectFileName);
                config.Project.Content = File.ReadAllBytes(projectFileName);
            }

            // FileMode.Create replaces any existing export file.
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                bool hasAllKeys = project.Content.HasAllKeys();
                // If any key is missing, both key arguments are null. The serializer then gets
                // neither the encryption key nor the signing key.
                AreaConfig2Serializer.Serialize(stream, config, hasAllKeys ? project.Content.SKey1 : null, hasAllKeys ? project.Content.RKey2 : null);
            }
        }

        /// <summary>
        /// The lock file holds "user;machine;time" for the holder. Deleting an existing lock
        /// succeeds only when no process still holds it open, as with a leftover from a crash, and
        /// a fresh lock then replaces it. If deletion fails, the holder's details are read and
        /// reported through a FileLoadException. Any other error is logged and yields null, and the
        /// load then goes on without a lock.
        /// </summary>
        private FileStream EnsureLckFile(string lockFileName)
        {
            try
            {
                if (File.Exists(lockFileName))
                {
                    try
                    {
                        // Test if the project lock file is not locked before deleting it
                        File.Delete(lockFileName);
                    }
                    catch (Exception)
                    {
                        // Unable to delete the lock file because a file sharing violation has occurred
                        using (FileStream fileStream = new FileStream(lockFileName, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite))
                        {
                            using (StreamReader streamReader = new StreamReader(fileStream))
                            {
                                // Missing fields become "-". For example, the content "u1;PC7"
                                // gives username "u1", computerName "PC7" and dateTime "-".
                                string[] lockFileData = streamReader.ReadToEnd().Split(new char[] { ';' },
                                    StringSplitOptions.RemoveEmptyEntries);
                                string username = lockFileData.Length > 0 ? lockFileData[0] : "-";
                                string computerName = lockFileData.Length > 1 ? lockFileData[1] : "-";
                                string dateTime = lockFileData.Length > 2 ? lockFileData[2] : "-";
                                throw new FileLoadException(string.Format(Resources.SharingViolationOccurred, username, computerName, dateTime), lockFileName);
                            }
                        }
                    }
                }

                // FileShare.Read lets other instances read the holder's details while blocking
                // their writes and deletes, which is what makes their delete attempt fail. The
                // writer is not disposed, because that would close the returned stream. Flush
                // pushes the text through to the file, and DateTime.Now is formatted with the
                // current culture.
                var file = new FileStream(lockFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                //ensure infos to overwrite a previous damaged/not closed file
                var writer = new StreamWriter(file);
                writer.Write(String.Format("{0};{1};{2}", Environment.UserName, Environment.MachineName, DateTime.Now));
                writer.Flush();
                return file;

            }
            catch (FileLoadException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log.Write(Verbosity.Error, "Cannot open project lock file. {0}", ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// The stream is disposed before deletion because deleting a file this process still holds
        /// open would fail. FileStream.Name stays readable after disposal. Failures are logged,
        /// never thrown.
        /// </summary>
        private void DeleteLckFile(FileStream fileStream)
        {
            try
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                    System.IO.File.Delete(fileStream.Name);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Write(Verbosity.Error, "Cannot delete project lock file. {0}", ex.ToString());
            }
        }

        static readonly byte[] RE = { 1, 0, 1 };
        static readonly byte[] RM = new byte[128];

        /// <summary>
        /// Writes Config.bpp into the project's temp directory from the given string. Any exception
        /// is logged and swallowed, so neither Save nor SaveAs is stopped by this step.
        /// </summary>
        private void SaveConfigBppFile(string projectTempDir, string data)
        {
            try
            {
                RSAParameters rsaKeyInfo;
                rsaKeyInfo = new RSAParameters();
                rsaKeyInfo.Exponent = RE;
                rsaKeyInfo.Modulus = RM;

                File.WriteAllBytes(projectTempDir + "\\Config.bpp", Encryptor.EncryptWithRsa(rsaKeyInfo, Encoding.UTF8.GetBytes(data)));
            }
            catch (Exception ex)
            {
                Logger.Log.Write(Verbosity.Error, "Cannot write project config bpp file. {0}", ex.ToString());
            }
        }
    }
}
