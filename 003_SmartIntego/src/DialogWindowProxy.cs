/*
 * Wraps a DialogWindow so callers reach its system-menu flag and dialog result through
 * IDialogWindowProxy, casting the base Window on each access.
 */
namespace SmartIntego
{
    public sealed class DialogWindowProxy : WindowProxy, IDialogWindowProxy
    {
        #region ctor
        public DialogWindowProxy(DialogWindow window)
            : base(window)
        {}
        #endregion

        #region IDialogWindowProxy
        public bool SystemMenuVisible 
        {
            get { return ((DialogWindow)Window).SystemMenuVisible; }
            set { ((DialogWindow) Window).SystemMenuVisible = value; }
        }
        public bool? DialogResult
        {
            get { return ((DialogWindow)Window).DialogResult; }
            set { ((DialogWindow)Window).DialogResult = value; }
        }

        public bool? Show()
        {
            // ShowDialog blocks until the window closes and then returns its dialog result.
            return Window.ShowDialog();
        }
        #endregion
    }
}
