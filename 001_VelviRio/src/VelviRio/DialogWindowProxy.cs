/*
 * Adapts a DialogWindow to IDialogWindowProxy, forwarding the system menu flag and the dialog
 * result to the wrapped window and showing it modally.
 */
using System.Windows;

namespace VelviRio
{
    public sealed class DialogWindowProxy : WindowProxy, IDialogWindowProxy
    {
        #region Public Constructors

        public DialogWindowProxy(DialogWindow window) : base(window)
        {
        }

        public bool SystemMenuVisible
        {
            get { return ((DialogWindow)Window).SystemMenuVisible; }
            set { ((DialogWindow)Window).SystemMenuVisible = value; }
        }

        public bool? DialogResult
        {
            get { return ((DialogWindow)Window).DialogResult; }
            set { ((DialogWindow)Window).DialogResult = value; }
        }

        #endregion

        public bool? Show()
        {
            // ShowDialog blocks until the window closes and then returns its dialog result.
            return Window.ShowDialog();
        }
    }
}
