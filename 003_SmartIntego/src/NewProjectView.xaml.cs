using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartIntego
{
    public partial class NewProjectView : UserControl
    {
        public NewProjectView()
        {
            InitializeComponent();

            // The workflow is chosen only where both are installed (WorkflowMode 2).
            workflowComboBox.IsEnabled = Properties.Settings.Default.WorkflowMode == 2;

            // Disables online tab if WorkflowMode is 1.
            pwdOnlineTabItem.IsEnabled = !(Properties.Settings.Default.WorkflowMode == 1);

            // Disables offline tab if WorkflowMode is below 1.
            pwdOfflineTabItem.IsEnabled = Properties.Settings.Default.WorkflowMode >= 1;

            // Indicate Caps Lock when loaded.
            Loaded += (sender, args) =>
            {
                // Caps Lock may already be on when the dialog opens, so the state is shown at load
                // and then refreshed on each key press.
                OnShowCapsLockState();
                projectNameTextBox.Focus();
            };

            // Workaround since PasswordBox does not support binding.
            projectPasswordBox.PasswordChanged += (sender, args) =>
            {
                // DataContext is checked on every change because it may not be set yet when the
                // box first raises events.
                NewProjectViewModel vm = DataContext as NewProjectViewModel;
                if (vm != null)
                    vm.ProjectPwd = projectPasswordBox.SecurePassword;
            };

            // Workaround since PasswordBox does not support binding.
            cofirmProjectPasswordBox.PasswordChanged += (sender, args) =>
            {
                NewProjectViewModel vm = DataContext as NewProjectViewModel;
                if (vm != null)
                    vm.ProjectPwdConfirm = cofirmProjectPasswordBox.SecurePassword;
            };

            // Workaround since PasswordBox does not support binding.
            sysPasswordBox.PasswordChanged += (sender, args) =>
            {
                NewProjectViewModel vm = DataContext as NewProjectViewModel;
                if (vm != null)
                    vm.Spwd = sysPasswordBox.SecurePassword;
            };

            // Workaround since PasswordBox does not support binding.
            cofirmSysPasswordBox.PasswordChanged += (sender, args) =>
            {
                NewProjectViewModel vm = DataContext as NewProjectViewModel;
                if (vm != null)
                    vm.SpwdConfirm = cofirmSysPasswordBox.SecurePassword;
            };

            // Workaround since PasswordBox does not support binding.
            sysPasswordBox2.PasswordChanged += (sender, args) =>
            {
                NewProjectViewModel vm = DataContext as NewProjectViewModel;
                if (vm != null)
                    vm.Spwd2 = sysPasswordBox2.SecurePassword;
            };

            // Workaround since PasswordBox does not support binding.
            cofirmSysPasswordBox2.PasswordChanged += (sender, args) =>
            {
                NewProjectViewModel vm = DataContext as NewProjectViewModel;
                if (vm != null)
                    vm.SpwdConfirm2 = cofirmSysPasswordBox2.SecurePassword;
            };
            
            // Clear system passwords when the project is marked as template.
            IsProjectTemplateCheckBox.Click += (sender, args) =>
            {
                NewProjectViewModel vm = DataContext as NewProjectViewModel;
                if (vm != null)
                {
                    var value = IsProjectTemplateCheckBox.IsChecked.GetValueOrDefault();

                    // Clearing the boxes raises PasswordChanged, which revalidates before
                    // IsProjectTemplate is set below.
                    if (value)
                    {
                        sysPasswordBox.Password = null;
                        cofirmSysPasswordBox.Password = null;
                        sysPasswordBox2.Password = null;
                        cofirmSysPasswordBox2.Password = null;
                    }

                    // Setting the flag after clearing means its own error reset and command
                    // refresh run last.
                    vm.IsProjectTemplate = value;
                }
            };
        }
        
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            OnShowCapsLockState();
        }

        private void OnShowCapsLockState()
        {
            // Hidden rather than Collapsed keeps the layout from shifting when Caps Lock toggles.
            statusPanel.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
