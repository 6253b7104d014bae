/*
 * Keeps the link and error handler given by Register in static fields. Show, also reachable
 * through the shared Command, opens the link with Process.Start. Without Register the link is
 * null, Path.Combine throws, and the failure is only logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;

namespace SmartIntego
{
    /// <summary>
    /// Opens the help link registered at start-up: a web address, or a file name beside the program.
    /// </summary>
    public static class Help
    {
        private static string _helpLink;
        private static Action<Exception> _onError;

        public static readonly ICommand Command = new DelegateCommand(x => Show());

        public static void Register(string helpLink, Action<Exception> onError)
        {
            _helpLink = helpLink;
            _onError = onError;
        }

        public static void Show()
        {
            try
            {
                // An absolute URI such as a web address is opened as is; anything else is treated
                // as a file name in the program's folder.
                string link = Uri.IsWellFormedUriString(_helpLink, UriKind.Absolute)
                    ? _helpLink
                    : Path.Combine(Utilities.GetAssemblyPath(), _helpLink);
                Logger.Log.Write(Verbosity.Info, "Open help \"{0}\"", link);
                Process.Start(link);
            }
            catch (Exception ex)
            {
                // Failures are logged and passed to the handler when one was registered, never
                // rethrown.
                Logger.Log.Write(Verbosity.Error, ex.ToString());
                if (_onError != null) _onError(ex);
            }
        }
    }
}
