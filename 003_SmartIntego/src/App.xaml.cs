/*
 * Runs application startup and shutdown. The constructor can turn off Windows error dialogs, hooks
 * four sources of unhandled exceptions and applies the configured culture. OnStartup then brings
 * settings forward, opens the log in the per-user config folder, registers services and window
 * factories, and shows the main window. OnExit saves settings and disposes the log. Each of the
 * four exception handlers logs the error, shows it through ShowErrorWindow and shuts down with
 * exit code -1.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using WinFormApp = System.Windows.Forms.Application;

using Help = SmartIntego.Help;
using Resources = SmartIntego.Properties.Resources;
using Settings = SmartIntego.Properties.Settings;

namespace SmartIntego
{
	public partial class App
	{
		/// <summary>
		/// Holds the folder of the per-user config file; it stays null until OnStartup sets it.
		/// </summary>
		internal static string LogFileDir;

		public App()
		{
			if (Settings.Default.DisableCriticalErrorDialog)
			{
				// The inner call sets the system default and returns the previous mode, which is
				// ORed with the three suppression flags so that existing flags are kept.
				NativeMethods.SetErrorMode(
					NativeMethods.SetErrorMode(NativeMethods.ErrorModes.SYSTEM_DEFAULT)
					| NativeMethods.ErrorModes.SEM_NOGPFAULTERRORBOX
					| NativeMethods.ErrorModes.SEM_FAILCRITICALERRORS
					| NativeMethods.ErrorModes.SEM_NOOPENFILEERRORBOX);
			}

			DispatcherUnhandledException += App_OnDispatcherUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += AppDomain_CurrentDomainUnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
			WinFormApp.ThreadException += WinFormApp_ThreadException;

			// This runs in the constructor, so the culture is set on the UI thread before any
			// window is built.
			ApplyCurrentCultureForThread();
		}

		/// <summary>
		/// An unknown culture name makes CultureInfo throw; that is logged as a warning and the
		/// thread keeps its culture. Only the UI culture is compared, so if it already matches,
		/// CurrentCulture is left as it is even when it differs.
		/// </summary>
		internal static void ApplyCurrentCultureForThread()
		{
			try
			{
				var culture = new CultureInfo(Settings.Default.Culture);
				if (!Thread.CurrentThread.CurrentUICulture.Equals(culture))
				{
					Thread.CurrentThread.CurrentCulture = culture;
					Thread.CurrentThread.CurrentUICulture = culture;
				}
			}
			catch (Exception ex)
			{
				Logger.Log.Write(Verbosity.Warning, "Cannot apply culture. Error: {0}", ex.ToString());
			}
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			ShutdownMode = ShutdownMode.OnMainWindowClose;

			// Upgrade carries previously saved user settings forward; clearing the flag and saving
			// means this runs only while the flag is set.
			if (Settings.Default.UpgradeRequired)
			{
				Settings.Default.Upgrade();
				Settings.Default.UpgradeRequired = false;
				Settings.Default.Save();
			}

			string logDir = Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
			if (!Directory.Exists(logDir))
				Directory.CreateDirectory(logDir);
			LogFileDir = logDir;

			// If user.log cannot be created, a name with a millisecond timestamp is used instead,
			// so each fallback file is distinct.
			if (!Logger.Log.TryCreate(Utilities.FormatPath(logDir, "user.log")))
				Logger.Log.Create(Utilities.FormatPath(logDir, string.Format("user_{0:yyyyMMddHHmmssfff}.log", DateTime.Now)));

			// A WorkflowMode of 0 or 1 forces the same SelectedWorkflow; any other value keeps the
			// saved selection.
			switch (Settings.Default.WorkflowMode)
			{
				case 0: Settings.Default.SelectedWorkflow = 0; break;
				case 1: Settings.Default.SelectedWorkflow = 1; break;
			}

			Logger.Log.Verbosity = (Verbosity)Settings.Default.LogLevel;
			Logger.Log.Write(Verbosity.Info, "App startup, Version {0}", Utilities.GetAssemblyVersionString());

			Logger.Log.Write(Verbosity.Info, "Add local services");
			ServiceProvider.Current.AddService(new ProjectService());
			ServiceProvider.Current.AddService(new WnmService());
			ServiceProvider.Current.AddService(new DeviceService());

			Logger.Log.Write(Verbosity.Info, "Register windows");
			// Each registration maps a view-model type to a factory for its window proxy;
			// main.GetWindow below depends on the MainWindowModel entry.
			WindowModel.Factory.Register(typeof(MainWindowModel), () => { return new WindowProxy(new MainWindow()); });
			WindowModel.Factory.Register(typeof(DialogWindowModel), () => { return new DialogWindowProxy(new DialogWindow()); });
			WindowModel.Factory.Register(typeof(MessageWindowModel), () => { return new MessageWindowProxy(); });
			WindowModel.Factory.Register(typeof(OpenFileWindowModel), () => { return new OpenFileWindowProxy(); });
			WindowModel.Factory.Register(typeof(SaveFileWindowModel), () => { return new SaveFileWindowProxy(); });

			Logger.Log.Write(Verbosity.Info, "Register help file");
			// Failures reported by Help are shown to the user through ShowErrorWindow.
			Help.Register(Settings.Default.HelpLink, x => ShowErrorWindow(x.ToString()));

			Logger.Log.Write(Verbosity.Info, "Show main window");
			var main = new MainWindowModel();
			MainWindow = (Window)main.GetWindow();
			MainWindow.Show();
		}

		protected override void OnExit(ExitEventArgs e)
		{
			Logger.Log.Write(Verbosity.Info, "Save settings");
			Settings.Default.Save();

			Logger.Log.Write(Verbosity.Info, "App shutdown. ExitCode={0}", e.ApplicationExitCode);
			Logger.Log.Dispose();
			base.OnExit(e);
		}

		#region [ exception ]

		private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			string msg = Utilities.FormatErrorMessage(e.Exception);

			Logger.Log.Write(Verbosity.Error, msg);
			ShowErrorWindow(msg);

			Logger.Log.Write(Verbosity.Info, "App will shutdown");
			// Setting Handled stops WPF from ending the process on its own, so shutdown goes
			// through Shutdown(-1) and OnExit still saves settings.
			e.Handled = true;
			Shutdown(-1);
		}

		private void AppDomain_CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			string msg = string.Format("AppDomain: {0}", e.ExceptionObject);

			Logger.Log.Write(Verbosity.Error, msg);
			ShowErrorWindow(msg);

			Logger.Log.Write(Verbosity.Info, "AppDomain: App will shutdown");
			// This event can fire on any thread, so Shutdown is marshalled to the UI thread with
			// Dispatcher.Invoke.
			Dispatcher.Invoke(() => Shutdown(-1));
		}

		private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			string msg = string.Format("TaskScheduler: {0}", Utilities.FormatErrorMessage(e.Exception));

			Logger.Log.Write(Verbosity.Error, msg);
			ShowErrorWindow(msg);

			Logger.Log.Write(Verbosity.Info, "TaskScheduler: App will shutdown");
			// SetObserved marks the task exception as handled before the app shuts down.
			e.SetObserved();
			Dispatcher.Invoke(() => Shutdown(-1));
		}

		private void WinFormApp_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			string msg = Utilities.FormatErrorMessage(e.Exception);

			Logger.Log.Write(Verbosity.Error, msg);
			ShowErrorWindow(msg);

			Logger.Log.Write(Verbosity.Info, "App will shutdown");
			Dispatcher.Invoke(() => Shutdown(-1));
		}

		internal void ShowErrorWindow(string message)
		{
			// CheckAccess is true only on the dispatcher thread; on other threads MainWindow is
			// not touched and a plain MessageBox is shown instead.
			var w = CheckAccess() ? (MainWindow)MainWindow : null;

			if (w != null && w.IsVisible)
			{
				var dialog = new DialogWindowModel();
				var vm = new MessageViewModel(dialog)
				{
					MessageType = MessageType.Error,
					Message = message,
				};
				dialog.Show();

				Logger.Log.Write(Verbosity.Info, "Close error window");
			}
			else
			{
				// The caption reads "Error - Title VVersion", because the format places argument 2
				// first.
				MessageBox.Show(
					message,
					string.Format(
						"{2} - {0} V{1}",
						Utilities.GetAssemblyTitle(),
						Utilities.GetAssemblyVersion(),
						SmartIntego.Properties.Resources.Error),
					MessageBoxButton.OK,
					MessageBoxImage.Error);

				Logger.Log.Write(Verbosity.Info, "Close error message box");
			}
		}

		#endregion [ exception ]
	}
}
