/*
 * Builds a progress dialog. The view shows the time elapsed since it was constructed, refreshed
 * once a second by a dispatcher timer. The view model sets up the given DialogWindowModel (no
 * system menu, 400 by 200, a title) and puts itself in as its view. It also exposes a status text
 * for binding.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SmartIntego
{
	/// <summary>
	/// Interaktionslogik für ProgressView.xaml
	/// </summary>
	public partial class ProgressView : UserControl
	{
		private DateTime _startTime;
		private System.Windows.Threading.DispatcherTimer _timer;

		public ProgressView()
		{
			this.InitializeComponent();

			// Shows a zero duration right away, because the first tick only comes one second after
			// the timer starts.
			this.timeTextBox.Text = string.Format(Properties.Resources.ElapsedTime, TimeSpan.FromSeconds(0));
			// Set only here, so unloading and reloading the view does not restart the count; the
			// elapsed time is always measured from construction.
			this._startTime = DateTime.Now;
			this._timer = new System.Windows.Threading.DispatcherTimer();
			this._timer.Tick += (sender, args) => this.timeTextBox.Text = string.Format(Properties.Resources.ElapsedTime, DateTime.Now - this._startTime);
			this._timer.Interval = TimeSpan.FromSeconds(1);
			this._timer.Start();
			// The timer ticks only while the view is shown, so a closed dialog is not kept alive.
			this.Loaded += (sender, args) => this._timer.Start();
			this.Unloaded += (sender, args) => this._timer.Stop();
		}
	}

	public sealed class ProgressViewModel : ViewModelBase
	{
		private readonly DialogWindowModel _dialogWindow;
		private string _progressStatus;

		public ProgressViewModel(DialogWindowModel dialogWindow)
		{
			if (dialogWindow == null)
				throw new ArgumentNullException(nameof(dialogWindow));

			this._dialogWindow = dialogWindow;
			this._dialogWindow.SystemMenuVisible = false;
			// The placeholders are reordered so the progress text leads: with title T and version
			// 1.0 the result is the Progress resource, then " - T V1.0".
			this._dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Progress);
			this._dialogWindow.View = this;
			this._dialogWindow.Height = 200;
			this._dialogWindow.Width = 400;
		}

		public string ProgressStatus
		{
			get => this._progressStatus;
			set
			{
				// Raises PropertyChanged only on a real change, so setting the same text twice
				// does not refresh the bindings.
				if (this._progressStatus != value)
				{
					this._progressStatus = value;
					this.OnPropertyChanged(nameof(ProgressStatus));
				}
			}
		}
	}
}
