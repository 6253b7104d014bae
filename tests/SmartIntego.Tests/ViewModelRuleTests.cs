/*
 * Runs the rules of the new-project dialog, the project options, the lock page and the card
 * parameter rows without any window. FakeDialog is registered in the window factory for
 * DialogWindowModel, so a dialog model gets a proxy whose Show only returns DialogResult. Each
 * test instance calls Register to make sure that registration has run. Private members of the left
 * panel's views are reached by reflection, and the card tests pass their own delegates for
 * verifying and writing parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security;
using Xunit;

namespace SmartIntego.Tests
{
    /// <summary>
    /// A dialog that is never shown: the view models' rules run without a window.
    /// </summary>
    internal sealed class FakeDialog : IDialogWindowProxy
    {
        /// <summary>
        /// The registration sits in the static constructor, which the runtime runs once, before the
        /// first access to a static member of the type.
        /// </summary>
        static FakeDialog()
        {
            WindowModel.Factory.Register(typeof(DialogWindowModel), () => new FakeDialog());
        }

        /// <summary>
        /// Empty: calling it triggers the static constructor, which does the registration.
        /// </summary>
        internal static void Register()
        {
        }

        public object DataContext { get; set; }
        public object Source => this;
        public string Title { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool SystemMenuVisible { get; set; }
        public bool? DialogResult { get; set; }
        /// <summary>
        /// Nothing is displayed; the result is whatever DialogResult was last set to.
        /// </summary>
        public bool? Show() => DialogResult;
    }

    /// <summary>
    /// The rules of the project dialogs and pages that the project jobs rest on.
    /// </summary>
    public class ViewModelRuleTests
    {
        public ViewModelRuleTests()
        {
            FakeDialog.Register();
        }

        private static SecureString Pwd(string value) => Utilities.ConvertToSecureString(value);

        [Fact]
        public void NewProjectNeedsAValidNameAndPasswords()
        {
            var dialog = new DialogWindowModel();
            var view = new NewProjectViewModel(dialog) { ProjectName = "Demo", ProjectPwd = Pwd("project1"), ProjectPwdConfirm = Pwd("project1") };

            // a project needs an online or offline system password, a template does not
            Assert.False(view.CreateCommand.CanExecute(null));
            view.IsProjectTemplate = true;
            Assert.True(view.CreateCommand.CanExecute(null));
            view.IsProjectTemplate = false;

            // The offline system password pair alone is enough for a project.
            view.Spwd2 = Pwd("system22");
            view.SpwdConfirm2 = Pwd("system22");
            Assert.True(view.CreateCommand.CanExecute(null));

            // the system password must be confirmed, long enough and not the project password
            view.Spwd = Pwd("system1");
            Assert.False(view.CreateCommand.CanExecute(null));
            // Example: "system1" has 7 characters, one under the minimum of 8, while "system11"
            // later passes.
            view.SpwdConfirm = Pwd("system1");
            Assert.Equal(Properties.Resources.PasswordMustContainAtLeast8Chars, view.PwdError3);
            // Using the project password as the system password sets PwdError1 and blocks
            // creation, even when the pair is confirmed.
            view.Spwd = view.SpwdConfirm = Pwd("project1");
            Assert.Equal(Properties.Resources.ProjectPasswordShouldNotBeTheSameAsSystem, view.PwdError1);
            Assert.False(view.CreateCommand.CanExecute(null));
            view.Spwd = view.SpwdConfirm = Pwd("system11");
            Assert.True(view.CreateCommand.CanExecute(null));

            view.ProjectPwdConfirm = Pwd("project2");
            Assert.Equal(Properties.Resources.PasswordDoesNotMatchTheConfirmPassword, view.PwdError2);
            Assert.False(view.CreateCommand.CanExecute(null));
            view.ProjectPwdConfirm = Pwd("project1");
            // A name containing a slash blocks creation.
            view.ProjectName = "a/b";
            Assert.False(view.CreateCommand.CanExecute(null));

            view.ProjectName = "Demo";
            // With valid input, Execute closes the dialog with a true result, which is read back
            // from the dialog model.
            view.CreateCommand.Execute(null);
            Assert.True(dialog.DialogResult);
        }

        [Fact]
        public void ProjectOptionsCommitOnlyValidChanges()
        {
            // The services are added to the shared ServiceProvider.Current before the view model
            // is built.
            ServiceProvider.Current.AddService(new DeviceService());
            ServiceProvider.Current.AddService(new ProjectService());
            var project = new Project("Demo", Pwd("project1"), null, "temp") { Content = ProjectFileTests.NewContent() };
            var changes = 0;
            // The callback counts change notifications; the test only checks that it was called at
            // least once.
            var view = new ProjectOptionsViewModel(null, project, x => changes++);

            // With no edits yet, CanCommit is false.
            Assert.False(view.CanCommit());
            view.Sid = ProjectContent.SidMax + 1;
            Assert.NotEmpty(view.Error);
            Assert.False(view.CanCommit());
            view.Sid = 300;
            Assert.True(view.CanCommit());
            // NetId 0 is refused; restoring the original value still leaves the Sid change, so
            // HasChanges stays true.
            view.NetId = 0;
            Assert.False(view.CanCommit());
            view.NetId = project.Content.NetId;
            Assert.True(view.HasChanges());

            // a new page-authorisation password must be confirmed and long enough
            view.AuthPwd = Pwd("page1");
            view.AuthPwdConfirm = Pwd("page1");
            Assert.Equal(Properties.Resources.PasswordMustContainAtLeast8Chars, view.PwdError5);
            Assert.False(view.CanCommit());
            view.AuthPwd = view.AuthPwdConfirm = Pwd("page1234");
            Assert.True(view.CanCommit());
            Assert.True(changes > 0);

            // on the lock page a SID notice is no input error (Save and Program stay open); a bad fire mode time is
            var leftPanel = new LeftPanelViewModel((MainWindowModel)FormatterServices.GetUninitializedObject(typeof(MainWindowModel)));
            var lockView = (LockViewModel)typeof(LeftPanelViewModel).GetField("_lockView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(leftPanel);
            lockView.Sid = 300;
            lockView.SidActual = 301;
            // The private SID check is called directly: Sid 300 against SidActual 301 produces an
            // Error text, yet GetLastInputError stays null.
            typeof(LockViewModel).GetMethod("ValidateSidAndSidExt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lockView, null);
            Assert.NotEmpty(lockView.Error);
            Assert.Null(leftPanel.GetLastInputError());
            lockView.ScandFireModeTime = 10;
            // The indexer, given a property name, returns that property's error, and the left
            // panel must report exactly that text.
            Assert.Equal(lockView["ScandFireModeTime"], leftPanel.GetLastInputError());

            // a router subnet whose node is its own master's slave (both addresses 0) is collected once
            var locksView = typeof(LeftPanelViewModel).GetField("_locksView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(leftPanel);
            var nodes = new List<CenNode> { new CenNode { Id = 1 }, new CenNode { Id = 2, SegAddrSlave = 1 } };
            var subnet = new HashSet<CenNode>();
            // The overload is picked by its exact parameter types, and the second argument holds
            // only nodes[0].
            locksView.GetType().GetMethod("GetRouterSubnet", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IEnumerable<CenNode>), typeof(IEnumerable<CenNode>), typeof(HashSet<CenNode>) }, null)
                .Invoke(locksView, new object[] { nodes, new[] { nodes[0] }, subnet });
            Assert.Equal(1, subnet.Count);
        }

        [Fact]
        public void CardParametersAreVerifiedAndWrittenBack()
        {
            var cardParams = new[]
            {
                new NativeMethods.CardParam { Name = "AppId", Value = "000001" },
                new NativeMethods.CardParam { Name = "Key", Value = "00" },
            };
            var stored = new List<CardCfgParam> { new CardCfgParam { Name = "AppId", Value = "bad" } };
            var rows = new ObservableCollection<CardCfgParamViewModel>();
            var written = 0;
            // The verify delegate returns a nonzero code for the value "bad" and 0 for anything
            // else.
            Func<NativeMethods.CardParam, int> verify = x => x.Value == "bad" ? unchecked((int)0x80004005) : 0;
            // The row helper ignores the name and value it is given, verifies the row against the
            // stored list, and counts each write in written.
            Func<CardCfgParamViewModel, string, string, string> verifyRow =
                (row, name, value) => CardCfgViewModel2.VerifyParam(row, cardParams, stored, verify, () => written++);

            // a parameter the library knows but the configuration lacks is added with its default
            Assert.True(CardCfgViewModel2.FillParams(rows, cardParams, stored, x => new string[0], verifyRow));
            Assert.Equal(new[] { "AppId", "Key" }, new[] { stored[0].Name, stored[1].Name });
            Assert.NotEmpty(rows[0].Error);
            Assert.Equal(0, written);

            // a valid edit is written back, an invalid one is not
            rows[0].Value = "F51230";
            // A value that passes verification is copied into the stored parameter, flagged as
            // modified and written exactly once.
            Assert.Equal("F51230", stored[0].Value);
            Assert.True(stored[0].IsModified);
            Assert.Equal(1, written);
            rows[1].Value = "bad";
            // A failing value leaves the stored "00" in place and sets the row's Error.
            Assert.Equal("00", stored[1].Value);
            Assert.NotEmpty(rows[1].Error);
        }
    }
}
