/*
 * Drives the main view model end to end with every window replaced by FakeWindow. The tests cover
 * opening the last recent project at start, saving and exporting it, adding areas and locks,
 * loading exchanged keys and checking lock fields. Projects are written and read through
 * OtherSide, so a test can prepare a file with or without keys and then check what the view saved.
 * FakeWindow's static FolderPath and Message are shared by every window a test opens, so the
 * constructor clears them before each test.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using SmartIntego;
using VelviRio.Properties;
using Xunit;

namespace VelviRio.Tests
{
    /// <summary>
    /// Stands in for every window: dialogs are accepted, a new project is named "Demo", the folder
    /// browser picks FolderPath, and the text of a shown message is kept.
    /// </summary>
    internal sealed class FakeWindow : IDialogWindowProxy, IFolderBrowserWindowProxy, ISaveFileWindowProxy
    {
        /// <summary>
        /// Static, so a test can set the folder before the view creates its windows; null leaves
        /// Path and FileName as the view set them.
        /// </summary>
        public static string FolderPath;
        /// <summary>
        /// Text of the last message shown; it stays until the next message, so a null check means
        /// no message has appeared since the reset.
        /// </summary>
        public static string Message;

        public object DataContext { get; set; }
        public object Source => this;
        public string Title { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool SystemMenuVisible { get; set; }
        public bool? DialogResult { get; set; }
        public bool NewFolderButtonVisible { get; set; }
        public Environment.SpecialFolder InitialDirectory { get; set; }
        public string Path { get; set; }
        public string Filter { get; set; }
        string ISaveFileWindowProxy.InitialDirectory { get; set; }
        public string FileName { get; set; }

        public bool? Show()
        {
            Path = FolderPath ?? Path;
            // A save dialog's file name is placed inside FolderPath: for example, Demo.ikp with
            // FolderPath set to the test folder becomes that folder's Demo.ikp.
            FileName = FileName != null && FolderPath != null ? System.IO.Path.Combine(FolderPath, FileName) : FileName;
            if ((DataContext as DialogWindowModel)?.View is NewProjectViewModel newProject)
                newProject.ProjectName = "Demo";
            var message = ((DataContext as DialogWindowModel)?.View as MessageViewModel)?.Message;
            Message = message ?? Message;
            // Message dialogs return false and every other dialog returns true, so each question
            // is taken as accepted.
            return message == null;
        }
    }

    public class MainViewModelTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static MainViewModelTests()
        {
            // The static constructor registers the fakes once for the class, before any test
            // builds a MainWindowModel.
            foreach (var type in new[] { typeof(MainWindowModel), typeof(DialogWindowModel), typeof(FolderBrowserWindowModel), typeof(SaveFileWindowModel) })
                WindowModel.Factory.Register(type, () => new FakeWindow());
        }

        public MainViewModelTests()
        {
            Directory.CreateDirectory(_directory);
            FakeWindow.FolderPath = FakeWindow.Message = null;
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        private string Prefix => Path.Combine(_directory, "Demo");

        /// <summary>
        /// Uses the same prefix-plus-suffix pattern as the key files, so keys and project sit side
        /// by side.
        /// </summary>
        private string FileName => Prefix + "-SIVCNConfig.xml";

        /// <summary>Starts the program's main view, which opens the last recent file.</summary>
        private MainViewModel Open()
        {
            // With the startup dialog on and this project as the only recent file,
            // OnMainWindowLoaded opens it; no message means it opened without an error.
            Settings.Default.NewOrOpenProjectDialogAtStartup = true;
            Settings.Default.RecentFiles = new StringCollection { FileName };
            var main = new MainWindowModel().View;
            main.OnMainWindowLoaded();
            Assert.Null(FakeWindow.Message);
            return main;
        }

        [Fact]
        public void OpensTheLastProjectAtStartAndSavesItForTheOtherSide()
        {
            var other = new OtherSide();
            other.Exchange(Prefix);
            // The file is saved with the other side's SKey1 and RKey2, the pair the program reads
            // with after the exchange.
            OtherSide.Save(FileName, OtherSide.NewProject(), other.SKey1, other.RKey2);

            var main = Open();
            Assert.IsType<ConfigViewModel>(main.Items[0].Tag);
            // Items[1] is the tree of areas; its first child is area Hall, and that area's first
            // child is lock Door 1.
            var lockView = (LockViewModel)main.Items[1].Children[0].Children[0].Tag;
            Assert.Equal("Door 1", lockView.Name);
            // A project that has just been opened has nothing to save.
            Assert.False(main.SaveProjectCommand.CanExecute(null));

            // A project that fails to open leaves the open one with its own keys.
            var broken = Directory.CreateDirectory(Path.Combine(_directory, "broken")).FullName;
            File.WriteAllText(Path.Combine(broken, "Demo-SIVCNConfig.xml"), "<Broken/>");
            main.OpenRecentFileCommand.Execute(Path.Combine(broken, "Demo-SIVCNConfig.xml"));
            Assert.NotNull(FakeWindow.Message);

            lockView.Name = "Gate";
            main.SaveProjectCommand.Execute(null);

            // After the save the command is disabled again, and the other side reads the file with
            // its SKey2 and RKey1, so the program still used the keys of the project it kept open.
            Assert.False(main.SaveProjectCommand.CanExecute(null));
            var saved = OtherSide.Open(FileName, other.SKey2, other.RKey1);
            Assert.Equal("Gate", saved.Areas[0].Locks[0].Name);
            // One save is expected to leave ExportId at 1.
            Assert.Equal(1, saved.ExportId);
        }

        [Fact]
        public void ExportWritesTheProjectFileThatCameWithTheConfiguration()
        {
            var project = OtherSide.NewProject();
            project.Project.FileName = "Demo.ikp";
            project.Project.Content = new byte[] { 1, 2, 3 };
            // Null keys save the file with no AES or signing key.
            OtherSide.Save(FileName, project, null, null);
            var main = Open();

            // The save dialog opens in FolderPath, so the exported Demo.ikp lands in the test
            // folder.
            FakeWindow.FolderPath = Settings.Default.ProjectsDirectory = _directory;
            main.ExportCommand.Execute(null);

            Assert.Null(FakeWindow.Message);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_directory, "Demo.ikp")));
        }

        [Fact]
        public void AddedNodesGetNewIdsAndUnusedDoorCodesAndSaveOnceValid()
        {
            OtherSide.Save(FileName, OtherSide.NewProject(), null, null);
            var main = Open();

            // Selecting the root node makes AddNode add an area; selecting that area makes it add
            // locks.
            main.OnItemSelected(main.Items[1]);
            main.AddNodeCommand.Execute(null);
            var areaNode = main.Items[1].Children[1];
            var areaView = (AreaViewModel)areaNode.Tag;
            Assert.Equal(string.Format(Resources.AreaNameItem, 2), areaView.Target.Name);
            main.OnItemSelected(areaNode);
            main.AddNodeCommand.Execute(null);
            main.AddNodeCommand.Execute(null);

            // Area 1 already holds the code of (2, 1), and (2, 2) goes to the first new lock.
            Assert.Equal(new[] { 1, 2 }, areaView.Target.Locks.Select(x => x.LockId));
            Assert.Equal(new[] { string.Format(Resources.LockDoorCodeItem, 2, 2), string.Format(Resources.LockDoorCodeItem, 2, 3) },
                areaView.Target.Locks.Select(x => x.DoorCode));

            // The new area has no time zone yet: saving is refused.
            main.SaveProjectCommand.Execute(null);
            Assert.Contains("TimeZone", FakeWindow.Message);
            // The file still holds only area Hall, so a refused save writes nothing.
            Assert.Single(OtherSide.Open(FileName, null, null).Areas);

            areaView.TimeZone = "UTC";
            main.SaveProjectCommand.Execute(null);
            Assert.Equal(2, OtherSide.Open(FileName, null, null).Areas[1].Locks.Count);
        }

        [Fact]
        public void LoadKeyCopiesTheKeysOfTheOtherSideIntoTheProject()
        {
            OtherSide.Save(FileName, OtherSide.NewProject(), null, null);
            // Our public key 1 is written at Prefix, and the other side's answer goes into the
            // from folder, where the folder browser will point.
            new ProjectKeys().GeneratePublicKey1(Prefix);
            var other = new OtherSide();
            var from = Directory.CreateDirectory(Path.Combine(_directory, "from")).FullName;
            other.AnswerPublicKey1(Prefix, Path.Combine(from, "Demo"));
            var main = Open();
            FakeWindow.FolderPath = from;

            // The key 2 files load in order: the secret key can't load before the public key, and
            // neither can load twice.
            Assert.False(main.LoadKeyCommand.CanExecute("1"));
            main.LoadKeyCommand.Execute("0");
            Assert.Equal(Resources.LoadedPublicKey2, FakeWindow.Message);
            Assert.False(main.LoadKeyCommand.CanExecute("0"));
            main.LoadKeyCommand.Execute("1");
            Assert.Equal(Resources.LoadedSecretKey2, FakeWindow.Message);
            Assert.False(main.LoadKeyCommand.CanExecute("1"));

            var keys = new ProjectKeys();
            keys.Load(Prefix);
            // The keys are read back from files at Prefix, so LoadKey stored them beside the
            // project.
            Assert.Equal(other.RKey2.Modulus, keys.RKey2.Value.Modulus);
            Assert.Equal(other.SKey2, keys.SKey2);
        }

        [Fact]
        public void LoadKeySavesANewProjectFirstSoTheKeyGoesToItsFolder()
        {
            new ProjectKeys().GeneratePublicKey1(Prefix);
            // Here the answer lies at Prefix itself, which is the folder the new project is saved
            // into.
            new OtherSide().AnswerPublicKey1(Prefix, Prefix);
            Settings.Default.NewOrOpenProjectDialogAtStartup = true;
            // With no recent files, startup shows the new project dialog, which FakeWindow names
            // Demo.
            Settings.Default.RecentFiles = new StringCollection();
            var main = new MainWindowModel().View;
            main.OnMainWindowLoaded();
            FakeWindow.FolderPath = Settings.Default.ProjectsDirectory = _directory;

            main.LoadKeyCommand.Execute("0");

            Assert.Equal(Resources.LoadedPublicKey2, FakeWindow.Message);
            // Loading a key first saved the new project as Demo-SIVCNConfig.xml in the projects
            // folder.
            Assert.True(File.Exists(FileName));
        }

        [Fact]
        public void LockFieldsAreCheckedAndWrittenOnlyWhileAllAreValid()
        {
            OtherSide.Save(FileName, OtherSide.NewProject(), null, null);
            var main = Open();
            var areaNode = main.Items[1].Children[0];
            var view = (LockViewModel)areaNode.Children[0].Tag;
            var target = view.Target;

            // Ids: in range and unique under the area; one bad field holds back the others.
            view.Id = 0;
            view.Name = "Gate";
            Assert.Equal(string.Format(Resources.ValueMustBeBetween, 1, 65535), view["Id"]);
            Assert.Equal("Door 1", target.Name);
            view.Id = 2;
            Assert.Equal(Resources.LockIdMustBeUnique, view["Id"]);
            view.Id = 3;
            Assert.Null(view["Id"]);
            Assert.Equal(3, target.LockId);
            Assert.Equal("Gate", target.Name);

            // Door codes: not empty, at most 30 chars, no ';', unique over all areas; stored trimmed.
            foreach (var bad in new[] { "", new string('x', 31), "a;b", string.Format(Resources.LockDoorCodeItem, 2, 1) })
            {
                view.DoorCode = bad;
                Assert.NotNull(view["DoorCode"]);
                // Each bad code leaves the stored code at D1; the last one is Door 2's code in the
                // same project.
                Assert.Equal("D1", target.DoorCode);
            }
            view.DoorCode = " D9 ";
            Assert.Equal("D9", target.DoorCode);

            // Groups: numbers, among the area's groups, each once.
            view.GroupsText = "1,x";
            Assert.Equal(Resources.ValuesMustBeSeparated, view["GroupsText"]);
            view.GroupsText = "1,1";
            Assert.Equal(Resources.ValuesMustBeUnique, view["GroupsText"]);
            view.GroupsText = "1, 2";
            // Group 2 is not yet one of the area's groups; adding a group to the area clears the
            // error.
            Assert.NotNull(view["GroupsText"]);
            ((AreaViewModel)areaNode.Tag).AddGroupCommand.Execute(null);
            Assert.Null(view["GroupsText"]);
            Assert.Equal(new[] { 1, 2 }, target.GroupProfile.Groups);
            view.GroupsText = "2,1";
            // The order typed is kept.
            Assert.Equal(new[] { 2, 1 }, target.GroupProfile.Groups);

            // Tasks: added in step with the lock, numbered, their action written back.
            view.AddTaskCommand.Execute(null);
            view.AddTaskCommand.Execute(null);
            view.TaskViews[1].Action = 3;
            Assert.Equal(new[] { 1, 2 }, view.TaskViews.Select(x => x.Index));
            // The first task keeps action 1, so a new task starts with action 1.
            Assert.Equal(new[] { 1, 3 }, target.Tasks.Select(x => x.Action));
            view.SelectedTaskViewsIndex = -1;
            // With no task selected, delete is disabled.
            Assert.False(view.DeleteTaskCommand.CanExecute(null));
            // The valid changes made the project savable.
            Assert.True(main.SaveProjectCommand.CanExecute(null));
        }
    }
}
