/*
 * Edits the project options and keeps the password boxes in step with ProjectOptionsViewModel. A
 * WPF PasswordBox offers no bindable password, so this code-behind copies the view model's
 * SecureString values into the boxes whenever the DataContext changes. It then writes each box's
 * SecurePassword back on every PasswordChanged. Application settings decide once, at construction,
 * which tabs and controls are enabled or visible. A caps-lock hint is shown while the control has
 * focus and hidden when it loses it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartIntego
{
	/// <summary>
	/// Interaktionslogik für ProjectOptionsView.xaml
	/// </summary>
	public partial class ProjectOptionsView : UserControl
	{
		public ProjectOptionsView()
		{
			this.InitializeComponent();

			// Trace of WorkflowMode for the two tabs: 0 enables only the online tab, 1 only the
			// offline tab, and 2 or more enables both. A negative value acts like 0. The same two
			// tests also gate the two auto import/export grids.
			this.pwdOnlineTabItem.IsEnabled = Properties.Settings.Default.WorkflowMode != 1;
			this.pwdOfflineTabItem.IsEnabled = Properties.Settings.Default.WorkflowMode >= 1;
			this.autoImportExport2Grid.IsEnabled = Properties.Settings.Default.WorkflowMode >= 1;
			this.autoExportGrid.IsEnabled = Properties.Settings.Default.WorkflowMode != 1;
			// The working directory label, text box and button all copy the label's visibility, so
			// the setting shows or hides them as one group.
			this.workingDirectoryTextBlock.Visibility = Properties.Settings.Default.CanOpenProjectTempDirectory ? Visibility.Visible : Visibility.Collapsed;
			this.workingDirectoryTextBox.Visibility = this.workingDirectoryTextBlock.Visibility;
			this.workingDirectoryButton.Visibility = this.workingDirectoryTextBlock.Visibility;
			// The net id box takes its enabled state from the SID box, so a single setting governs
			// both.
			this.sidTextBox.IsEnabled = Properties.Settings.Default.CanEditProjectSidNetId;
			this.netIdTextBox.IsEnabled = this.sidTextBox.IsEnabled;
			this.dumpButton.Visibility = Properties.Settings.Default.CanMakeProjectDump ? Visibility.Visible : Visibility.Collapsed;

			// Starts hidden; the panel only appears once focus or a key press finds caps lock
			// toggled.
			this.OnHideCapsLockState();
			this.GotFocus += (sender, args) => this.OnShowCapsLockState();
			this.LostFocus += (sender, args) => this.OnHideCapsLockState();

			// Runs each time a new DataContext arrives and fills the twelve boxes from that view
			// model. A null property leaves its box untouched, so text from an earlier DataContext
			// can stay. A DataContext that is not a ProjectOptionsViewModel changes nothing.
			this.DataContextChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					// Setting Password raises that box's PasswordChanged, so each assignment here
					// also writes the box's SecurePassword back into the same view model property.
					if (viewModel.OldProjectPwd != null)
						this.oldProjectPasswordBox.Password = Utilities.ConvertToString(viewModel.OldProjectPwd);
					if (viewModel.ProjectPwd != null)
						this.projectPasswordBox.Password = Utilities.ConvertToString(viewModel.ProjectPwd);
					if (viewModel.ProjectPwdConfirm != null)
						this.cofirmProjectPasswordBox.Password = Utilities.ConvertToString(viewModel.ProjectPwdConfirm);

					if (viewModel.OldSysPwd != null)
						this.oldSysPasswordBox.Password = Utilities.ConvertToString(viewModel.OldSysPwd);
					if (viewModel.SysPwd != null)
						this.sysPasswordBox.Password = Utilities.ConvertToString(viewModel.SysPwd);
					if (viewModel.SysPwdConfirm != null)
						this.cofirmSysPasswordBox.Password = Utilities.ConvertToString(viewModel.SysPwdConfirm);

					if (viewModel.OldAuthPwd != null)
						this.oldAuthPasswordBox.Password = Utilities.ConvertToString(viewModel.OldAuthPwd);
					if (viewModel.AuthPwd != null)
						this.authPasswordBox.Password = Utilities.ConvertToString(viewModel.AuthPwd);
					if (viewModel.AuthPwdConfirm != null)
						this.cofirmAuthPasswordBox.Password = Utilities.ConvertToString(viewModel.AuthPwdConfirm);

					if (viewModel.OldSysPwd2 != null)
						this.oldSysPasswordBox2.Password = Utilities.ConvertToString(viewModel.OldSysPwd2);
					if (viewModel.SysPwd2 != null)
						this.sysPasswordBox2.Password = Utilities.ConvertToString(viewModel.SysPwd2);
					if (viewModel.SysPwdConfirm2 != null)
						this.cofirmSysPasswordBox2.Password = Utilities.ConvertToString(viewModel.SysPwdConfirm2);
				}
			};

			// Every handler looks up the DataContext at the moment the event fires, so input goes
			// to whichever view model is current. While no ProjectOptionsViewModel is set, input
			// is not stored anywhere.
			this.oldProjectPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.OldProjectPwd = this.oldProjectPasswordBox.SecurePassword;
				}
			};

			// The remaining handlers follow the same pattern, each box feeding exactly one view
			// model property.
			this.projectPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.ProjectPwd = this.projectPasswordBox.SecurePassword;
				}
			};

			this.cofirmProjectPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.ProjectPwdConfirm = this.cofirmProjectPasswordBox.SecurePassword;
				}
			};

			this.oldSysPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.OldSysPwd = this.oldSysPasswordBox.SecurePassword;
				}
			};

			this.sysPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.SysPwd = this.sysPasswordBox.SecurePassword;
				}
			};

			this.cofirmSysPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.SysPwdConfirm = this.cofirmSysPasswordBox.SecurePassword;
				}
			};

			this.oldAuthPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.OldAuthPwd = this.oldAuthPasswordBox.SecurePassword;
				}
			};

			this.authPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.AuthPwd = this.authPasswordBox.SecurePassword;
				}
			};

			this.cofirmAuthPasswordBox.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.AuthPwdConfirm = this.cofirmAuthPasswordBox.SecurePassword;
				}
			};

			// The second system password group uses the properties ending in 2, kept apart from
			// the first group.
			this.oldSysPasswordBox2.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.OldSysPwd2 = this.oldSysPasswordBox2.SecurePassword;
				}
			};

			this.sysPasswordBox2.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.SysPwd2 = this.sysPasswordBox2.SecurePassword;
				}
			};

			this.cofirmSysPasswordBox2.PasswordChanged += (sender, args) =>
			{
				ProjectOptionsViewModel viewModel = this.DataContext as ProjectOptionsViewModel;
				if (viewModel != null)
				{
					viewModel.SysPwdConfirm2 = this.cofirmSysPasswordBox2.SecurePassword;
				}
			};
		}

		/// <summary>
		/// Checks again after every key press, so toggling caps lock while typing shows or hides
		/// the hint at once.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			this.OnShowCapsLockState();
		}

		/// <summary>
		/// Uses Hidden rather than Collapsed, so the panel keeps its space and the layout does not
		/// shift when the hint appears.
		/// </summary>
		private void OnShowCapsLockState()
		{
			this.statusPanel.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// Called at construction and on LostFocus. When focus moves between inner controls, the
		/// following GotFocus checks again.
		/// </summary>
		private void OnHideCapsLockState()
		{
			this.statusPanel.Visibility = Visibility.Hidden;
		}
	}
}
