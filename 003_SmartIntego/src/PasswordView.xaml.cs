/*
 * Code-behind for the password input control. It focuses the box when loaded and copies each
 * password change into the PasswordViewModel found in DataContext as a SecureString. It keeps a
 * status panel visible while Caps Lock is on, rechecking on load and on every key press.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartIntego
{
    /// <summary>
    /// PasswordView.xaml 的互動邏輯
    /// </summary>
    public partial class PasswordView : UserControl
    {
        public PasswordView()
        {
            InitializeComponent();

            Loaded += (sender, args) =>
            {
                OnShowCapsLockState();
                passwordBox.Focus();
            };

            //
            // Update view-model (passwordBox is handled as an exception)
            //

            passwordBox.PasswordChanged += (sender, args) =>
            {
                // Nothing is written if DataContext is not a PasswordViewModel. The SecurePassword
                // is read fresh on each change.
                PasswordViewModel viewModel = DataContext as PasswordViewModel;
                if (viewModel != null) viewModel.Pwd = passwordBox.SecurePassword;
            };
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Rechecked after each key, so toggling Caps Lock inside the control updates the hint
            // immediately.
            OnShowCapsLockState();
        }

        private void OnShowCapsLockState()
        {
            // Hidden rather than Collapsed keeps the panel's space reserved, so the layout does
            // not jump when Caps Lock toggles.
            statusPanel.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
