/*
 * Wraps a WinForms FolderBrowserDialog behind the IFolderBrowserWindowProxy interface so WPF code
 * can set its options and show it. Each option property maps straight onto one dialog property,
 * and the dialog itself is created once per proxy and reused across Show calls. Show finds a WPF
 * owner window, turns its handle into an IWin32Window through Win32WindowProxy, and maps the
 * WinForms result onto a nullable bool.
 */
namespace VelviRio
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Interop;

    using WinForms = System.Windows.Forms;

    /// <summary>
    /// Adapts a raw window handle to the IWin32Window interface that ShowDialog accepts as its
    /// owner.
    /// </summary>
    internal sealed class Win32WindowProxy : WinForms.IWin32Window
    {
        public Win32WindowProxy(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle
        {
            get;
            private set;
        }
    }

    public sealed class FolderBrowserWindowProxy : IFolderBrowserWindowProxy
    {
        private readonly WinForms.FolderBrowserDialog _folderBrowserDialog;

        public FolderBrowserWindowProxy()
        {
            _folderBrowserDialog = new WinForms.FolderBrowserDialog();
        }

        /// <summary>
        /// Returns the underlying dialog itself, for callers that need the WinForms object.
        /// </summary>
        public object Source
        {
            get
            {
                return _folderBrowserDialog;
            }
        }

        /// <summary>
        /// Only stored here; the dialog never reads it.
        /// </summary>
        public object DataContext { get; set; }

        /// <summary>
        /// Maps the window-style title onto the dialog's description text.
        /// </summary>
        public string Title
        {
            get
            {
                return _folderBrowserDialog.Description;
            }

            set
            {
                _folderBrowserDialog.Description = value;
            }
        }

        public bool NewFolderButtonVisible
        {
            get
            {
                return _folderBrowserDialog.ShowNewFolderButton;
            }

            set
            {
                _folderBrowserDialog.ShowNewFolderButton = value;
            }
        }

        /// <summary>
        /// Sets the root of the folder tree the dialog shows, not a starting selection.
        /// </summary>
        public Environment.SpecialFolder InitialDirectory
        {
            get
            {
                return _folderBrowserDialog.RootFolder;
            }

            set
            {
                _folderBrowserDialog.RootFolder = value;
            }
        }

        public string Path
        {
            get
            {
                return _folderBrowserDialog.SelectedPath;
            }

            set
            {
                _folderBrowserDialog.SelectedPath = value;
            }
        }

        /// <summary>
        /// The dialog has no settable size, so both reading and writing Width or Height throw
        /// NotSupportedException.
        /// </summary>
        public double Width
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public double Height
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public bool? Show()
        {
            // Uses the active window as owner; when no window is active it falls back to the
            // application's main window, and SingleOrDefault expects at most one active match.
            Window wnd = (from x in Application.Current.Windows.OfType<Window>() where x.IsActive select x).SingleOrDefault() ?? Application.Current.MainWindow;
            IntPtr hWnd = new WindowInteropHelper(wnd).Handle;
            WinForms.DialogResult result = _folderBrowserDialog.ShowDialog(new Win32WindowProxy(hWnd));

            // OK and Yes give true, No gives false, and every other result, such as Cancel, gives
            // null, following the shape of WPF's bool? ShowDialog.
            if (result == WinForms.DialogResult.OK || result == WinForms.DialogResult.Yes)
            {
                return true;
            }
            else if (result == WinForms.DialogResult.No)
            {
                return false;
            }
            else
            {
                return null;
            }
        }
    }
}
