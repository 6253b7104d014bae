/*
 * Adds a system-menu switch and a nullable dialog result to the window proxy.
 */
namespace SmartIntego
{
    using System;

    public interface IDialogWindowProxy : IWindowProxy
    {
        bool SystemMenuVisible
        {
            get;
            set;
        }

        Nullable<bool> DialogResult
        {
            get;
            set;
        }
    }
}
