/*
 * Code-behind for the open-project dialog. The workflow selector is enabled only when the
 * WorkflowMode setting is 2. On load it updates the Caps Lock indicator and focuses the password
 * box. Each password change is passed to the OpenProjectViewModel as a SecureString, and the
 * indicator is refreshed after every key press.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartIntego
{
    public partial class OpenProjectView : UserControl
    {
        public OpenProjectView()
        {
            InitializeComponent();

            // The workflow is chosen only where both are installed (WorkflowMode 2).
            workflowComboBox.IsEnabled = Properties.Settings.Default.WorkflowMode == 2;

            // Indicate Caps Lock when loaded
            Loaded += (sender, args) =>
            {
                OnShowCapsLockState();
                passwordBox.Focus();
            };

            // Workaround since PasswordBox does not support binding
            passwordBox.PasswordChanged += (sender, args) =>
            {
                OpenProjectViewModel vm = DataContext as OpenProjectViewModel;
                // If the DataContext is not an OpenProjectViewModel, the password change is
                // dropped.
                if (vm != null)
                    vm.ProjectPwd = passwordBox.SecurePassword;
            };
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            OnShowCapsLockState();
        }

        private void OnShowCapsLockState()
        {
            // Hidden rather than Collapsed, so the indicator keeps its layout space and the dialog
            // does not shift when Caps Lock toggles.
            statusPanel.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
