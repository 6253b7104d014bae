/*
 * Restores the main window's position, size and maximized state from user settings when it loads.
 * It lets the view model veto closing, and copies the geometry back into the settings once the
 * window has closed.
 */
using System.Windows;

namespace VelviRio
{
	public partial class MainWindow
	{
		public MainWindow()
		{
			InitializeComponent();

			Loaded += (sender, args) =>
			{
				Top = Properties.Settings.Default.Top;
				Left = Properties.Settings.Default.Left;
				Height = Properties.Settings.Default.Heigth;
				Width = Properties.Settings.Default.Width;

				if (Properties.Settings.Default.IsMaximized)
					this.WindowState = WindowState.Maximized;

				MainWindowModel model = DataContext as MainWindowModel;
				if (model != null)
					model.View.OnMainWindowLoaded();
			};

			Closing += (sender, args) =>
			{
				MainWindowModel model = DataContext as MainWindowModel;
				if (model != null)
					args.Cancel = !model.View.OnMainWindowClosing();
			};

			Closed += (sender, args) =>
			{
				Properties.Settings.Default.Top = Top;
				Properties.Settings.Default.Left = Left;

				// When the window is maximized, only the flag is stored, so the last normal height
				// and width stay available for the next restore. Top and Left are stored in both
				// cases.
				if (WindowState == WindowState.Maximized)
				{
					Properties.Settings.Default.IsMaximized = true;
					return;
				}

				Properties.Settings.Default.IsMaximized = false;
				Properties.Settings.Default.Heigth = ActualHeight;
				Properties.Settings.Default.Width = ActualWidth;
			};
		}
	}
}
