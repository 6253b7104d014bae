using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using SmartIntego.Properties;
using Screen = System.Windows.Forms.Screen;

namespace SmartIntego
{
    /// <summary>
    /// The main window
    /// </summary>
    public partial class MainWindow
    {


        /// <summary>
        /// Handle of this window, set in OnSourceInitialized; it is disabled while a child process
        /// window is shown.
        /// </summary>
        private IntPtr _hOwnerWnd;
        private HwndSource _hOwnerWndSource;
        /// <summary>
        /// Main window handle of the running child process; zero when none is shown, which stops
        /// the flashing.
        /// </summary>
        private IntPtr _hChildWnd;

        private readonly object _childProcessLock = new object();

        public MainWindow()
        {
            InitializeComponent();
          Loaded += (sender, args) =>
            {
                // Nothing is restored unless a screen name was saved on an earlier close.
                var currentScreen = Settings.Default.CurrentScreen;
                if (string.IsNullOrEmpty(currentScreen) == false)
                {
                    var windowInteropHelper = new WindowInteropHelper(this);
                    var screen = Screen.FromHandle(windowInteropHelper.Handle);
                    // The position is restored only when the window opens on the saved screen and
                    // the saved top-left lies inside that screen's bounds, so it cannot open
                    // off-screen; the size is restored either way.
                    if (currentScreen == screen.DeviceName)
                    {
                        var top = Settings.Default.Top;
                        var left = Settings.Default.Left;

                        if (screen.Bounds.X <= left && left <= screen.Bounds.Right)
                        {
                            if (screen.Bounds.Y <= top && top <= screen.Bounds.Bottom)
                            {
                                Top = top;
                                Left = left;
                            }
                        }
                    }

                    Height = Settings.Default.Heigth;
                    Width = Settings.Default.Width;

                    // Maximizing after setting the size keeps the saved size as the one to restore
                    // to.
                    if (Settings.Default.IsMaximized)
                    {
                        WindowState = WindowState.Maximized;
                    }
                }                

                if (DataContext is MainWindowModel mainWindowModel)
                {
                    mainWindowModel.View.MainPanelView.OnSetUIElements(new UIElement[] { leftPanelView, mainPanel }, new UIElement[] { leftPanelView2, mainPanel2 });
                    mainWindowModel.View.OnMainWindowLoaded();
                }
            };

          Closing += (sender, args) =>
          {
              if (!(DataContext is MainWindowModel mainWindowModel)) return;
              // Closing is cancelled only when the view returns false.
              args.Cancel = (mainWindowModel.View.OnMainWindowClosing() == false);
          };

          Closed += (s, e) =>
          {
              var windowInteropHelper = new WindowInteropHelper(this);
              var currentScreen = Screen.FromHandle(windowInteropHelper.Handle);

              Settings.Default.CurrentScreen = currentScreen.DeviceName;
              Settings.Default.Top = Top;
              Settings.Default.Left = Left;

              // While maximized the size is not saved, so the last normal size is kept for the
              // next start.
              if (WindowState == WindowState.Maximized)
              {
                  Settings.Default.IsMaximized = true;
              }
              else
              {
                  Settings.Default.IsMaximized = false;
                  Settings.Default.Heigth = ActualHeight;
                  Settings.Default.Width = ActualWidth;
              }
          };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The handle exists from here on; the hook and EnableWindow need it.
            _hOwnerWnd = new WindowInteropHelper(this).Handle;
            _hOwnerWndSource = HwndSource.FromHwnd(_hOwnerWnd);
        }

        /// <summary>
        /// Handles messages sent to the window.
        /// </summary>
        /// <param name="hwnd">The window where messages go to.</param>
        /// <param name="msg">The message being sent.</param>
        /// <param name="wParam">A parameter value for the message.</param>
        /// <param name="lParam">Another parameter value for the message.</param>
        /// <param name="handled">If set to true the message is not further processed, otherwise it is further processed.</param>
        /// <returns>Return IntPtr.Zero.</returns>
        IntPtr OnWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // A non-zero wParam means this application is being activated, for example by a click
            // on the disabled owner; the child's caption then flashes 6 times at 64 ms intervals.
            if (msg == NativeMethods.WM_ACTIVATEAPP)
            {
                if (wParam != IntPtr.Zero)
                {
                    // Flash the child window taskbar entry.
                    if (_hChildWnd != IntPtr.Zero)
                    {
                        var flashInfo = new NativeMethods.FLASHWINFO
                        {
                            cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.FLASHWINFO)),
                            hwnd = _hChildWnd,
                            dwFlags = NativeMethods.FLASHW_CAPTION,
                            uCount = 6,
                            dwTimeout = 0x40
                        };
                        NativeMethods.FlashWindowEx(ref flashInfo);
                        // Marked handled only while a child window is known; otherwise activation
                        // proceeds normally.
                        handled = true; // don't let the message be further processed.
                    }
                }
            }

            return IntPtr.Zero;
        }

        internal int StartProcessAsDialog(string fileName, string fileArguments, string workingDirectory)
        {
            // Monitor locks are re-entrant, so this only keeps calls from different threads apart.
            lock (_childProcessLock)
            {
                // The hook is added here and removed in finally, so flashing happens only while
                // the child runs.
                try
                {
                    // hook into the WndProc of the owning window
                    if (_hOwnerWndSource != null) 
                        _hOwnerWndSource.AddHook(OnWndProc);

                    // The process is started in its own non-visible window.
                    var process = new Process
                    {
                        StartInfo =
                        {
                            FileName = fileName,
                            Arguments = fileArguments,
                            WorkingDirectory = workingDirectory,
                            ErrorDialog = false,
                            UseShellExecute = false
                        }
                    };
                    // If Start throws, finally still re-enables the owner. WaitForInputIdle throws
                    // for a process without a message loop, so the tool must be a GUI application.
                    process.Start();

                    // Wait for the process to create its main window.
                    process.WaitForInputIdle();

                    // Now waiting for the process to exit.
                    while (!process.HasExited)
                    {
                        // The child's window may appear late or change, so each pass re-checks the
                        // handle and re-parents only when it differs; failures are logged and
                        // polling continues.
                        try
                        {
                            // Get main window handle - otherwise searching disk is not visible on TaskBar, but window is visible alone.
                            var childHwnd = process.MainWindowHandle;

                            // Is the child process showing any window yet?
                            if (childHwnd != IntPtr.Zero && _hChildWnd != childHwnd)
                            {
                                // Save the handle for the flashing.
                                _hChildWnd = childHwnd;

                                // Disable the owning window so that the child is seen as modal.
                                NativeMethods.EnableWindow(_hOwnerWnd, false);

                                // Set the owning window to the child, which makes the child
                                // stay above the owning window and move along with it when the
                                // user drags it.
                                NativeMethods.SetWindowLong(_hChildWnd, NativeMethods.GWL_HWNDPARENT, _hOwnerWnd);

                                // Make sure the child is on top and gets the focus.
                                NativeMethods.BringWindowToTop(_hChildWnd);
                                NativeMethods.SetForegroundWindow(_hChildWnd);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Log.Write(Verbosity.Warning, e.ToString());
                        }

                        // We sit inside this spin loop until the child process is closed.
                        Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { System.Threading.Thread.Sleep(50); }));
                        // Refresh clears the cached MainWindowHandle so the next pass sees a new
                        // window. The Background-priority Invoke before it pumps pending messages,
                        // keeping this window painting and the hook receiving WM_ACTIVATEAPP
                        // during each 50 ms wait.
                        process.Refresh();
                    }

                    return process.ExitCode;
                }
                finally
                {
                    // Remove hook
                    if (_hOwnerWndSource != null) 
                        _hOwnerWndSource.RemoveHook(OnWndProc);

                    // Make sure the original window is re-enabled
                    _hChildWnd = IntPtr.Zero;
                    // Runs on every exit, failed starts included; Activate then brings this window
                    // back to the foreground.
                    NativeMethods.EnableWindow(_hOwnerWnd, true);

                    // Activate window, otherwise window will be background window
                    Activate();
                }
            }
        }
    }
}
