/*
 * Starts the WPF application. The constructor hooks unhandled dispatcher exceptions and applies
 * the configured culture. OnStartup then upgrades settings and opens a log in the per-user config
 * directory, falling back to a time-stamped file when user.log cannot be opened. It then registers
 * window factories and shows the main window. OnExit saves settings and disposes the log, while
 * the exception handler logs the error, shows an error window or message box, and shuts down with
 * exit code -1. Settings.Default and Logger.Log are the state these stages share.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using VelviRio.Properties;

namespace VelviRio
{
    public partial class App
    {
        public App()
        {
            // graphic thread unhandled exceptions?
            DispatcherUnhandledException += App_OnDispatcherUnhandledException;
            // Runs in the constructor, before OnStartup builds any window, so the culture is
            // already in place when views and formatted strings are created.
            ApplyCurrentCultureForThread();
        }


        internal static void ApplyCurrentCultureForThread()
        {
            try
            {
                // An unknown culture name makes the CultureInfo constructor throw; the catch below
                // turns that into a warning and leaves the thread culture unchanged.
                var cultureInfo = new CultureInfo(Settings.Default.Culture);
                // Only the UI culture is compared; when it already matches, CurrentCulture is left
                // as it is too.
                if (!Thread.CurrentThread.CurrentUICulture.Equals(cultureInfo))
                {
                    Thread.CurrentThread.CurrentCulture = cultureInfo;
                    Thread.CurrentThread.CurrentUICulture = cultureInfo;
                }
            }
            catch(Exception e)
            {
                Logger.Log.Write(Verbosity.Warning, "Cannot apply culture. Error: {0}", e.ToString());
            }
        }


        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Upgrade copies values saved by a previous application version; clearing the flag and
            // saving keeps it from running again on later starts.
            if (Settings.Default.UpgradeRequired)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }


            // prepare user dir
            var userConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            // The per-user config file may not exist yet, so its directory is created here to hold
            // the log file.
            string userConfigDir = Path.GetDirectoryName(userConfig.FilePath);
            if (!Directory.Exists(userConfigDir))
            {
                Directory.CreateDirectory(userConfigDir);
            }


            // open user log
            if (!Logger.Log.TryCreate(Utilities.FormatPath(userConfigDir, "user.log")))
            {
                // create new
                Logger.Log.Create(Utilities.FormatPath(userConfigDir, string.Format("user_{0:yyyyMMddHHmmssfff}.log", DateTime.Now)));
            }
            // Verbosity is applied after the log is opened, so from the version line onward
            // messages are filtered by the saved LogLevel.
            Logger.Log.Verbosity = (Verbosity)Settings.Default.LogLevel;
            

            // log app version
            Logger.Log.Write(Verbosity.Info, "App startup, Version {0}", Utilities.GetAssemblyVersionString());


            // register models
            Logger.Log.Write(Verbosity.Info, "Register windows");
            // Each model type maps to a lambda that builds its proxy, so a window is only
            // constructed when asked for; these registrations come before the main model below is
            // created.
            WindowModel.Factory.Register(typeof(MainWindowModel), () => new WindowProxy(new MainWindow()));
            WindowModel.Factory.Register(typeof(FolderBrowserWindowModel), () => new FolderBrowserWindowProxy());
            WindowModel.Factory.Register(typeof(DialogWindowModel), () => new DialogWindowProxy(new DialogWindow()));
            WindowModel.Factory.Register(typeof(MessageWindowModel), () => new MessageWindowProxy());
            WindowModel.Factory.Register(typeof(SaveFileWindowModel), () => new SaveFileWindowProxy());


            // show main window
            Logger.Log.Write(Verbosity.Info, "Show main window");
            var mainModel = new MainWindowModel();
            // Assigning MainWindow before Show ties ShutdownMode.OnMainWindowClose to this window,
            // so closing it ends the application and reaches OnExit.
            MainWindow = (Window)mainModel.GetWindow();
            MainWindow.Show();
        }


        protected override void OnExit(ExitEventArgs e)
        {
            // save settings
            Logger.Log.Write(Verbosity.Info, "Save settings");
            // Runs on normal close and also after Shutdown(-1) from the exception handler, so
            // settings are saved in both cases.
            Settings.Default.Save();

            Logger.Log.Write(Verbosity.Info, "App shutdown. ExitCode={0}", e.ApplicationExitCode);
            Logger.Log.Dispose();
            base.OnExit(e);
        }


        private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string message = Utilities.FormatErrorMessage(e.Exception);
            Logger.Log.Write(Verbosity.Error, message);

            // show error window
            ShowErrorWindow(message);

            // shutdown
            Logger.Log.Write(Verbosity.Info, "App will shutdown");
            // Marking the exception handled stops WPF from tearing down the process itself, so
            // Shutdown(-1) performs an orderly exit through OnExit, which logs ExitCode=-1.
            e.Handled = true;
            Shutdown(-1);
        }


        private void ShowErrorWindow(string message)
        {
            // The cast gives null when no main window exists yet, for example if the exception
            // occurs in OnStartup before MainWindow is assigned, which selects the message box
            // path.
            var mainWindow = (MainWindow)MainWindow;
            // A visible main window gets an error dialog through the window model; otherwise a
            // MessageBox is used whose caption puts the Error resource first, then the assembly
            // title and "V" with the version.
            if(mainWindow != null && mainWindow.IsVisible)
            {
                // show error window if main window is on
                var errorModel = new DialogWindowModel();
                var errorVM = new MessageViewModel(errorModel)
                {
                    MessageType = MessageType.Error,
                    Message = message
                };

                errorModel.Show();
                
                Logger.Log.Write(Verbosity.Info, "Close error window");
            }
            else
            {
                // show error message box
                MessageBox.Show(
                    message,
                    string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), VelviRio.Properties.Resources.Error),
                    MessageBoxButton.OK, MessageBoxImage.Error);

                Logger.Log.Write(Verbosity.Info, "Close error message box");
            }
        }
    }
}
