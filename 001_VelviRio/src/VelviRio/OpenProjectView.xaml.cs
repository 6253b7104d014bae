/*
 * Shows a status panel while Caps Lock is on, checking on load and after each key press, and
 * focuses the project name box once loaded.
 */
using System.Windows;
using System.Windows.Input;

namespace VelviRio
{
	public partial class OpenProjectView
	{
		public OpenProjectView()
		{
			InitializeComponent();

			Loaded += (sender, args) =>
			{
				OnShowCapsLockState();

				projectNameComboBox.Focus();
			};
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			OnShowCapsLockState();
		}

		private void OnShowCapsLockState()
		{
			// Hidden rather than Collapsed keeps the panel's layout space, so the dialog does not
			// shift.
			statusPanel.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Hidden;
		}
	}
}
