/*
 * Common contract for window wrappers: a settable data context, title and size, a read-only
 * Source, and Show, which returns a nullable bool.
 */
namespace SmartIntego
{
    using System;

    public interface IWindowProxy
    {
        object DataContext
        {
            get;
            set;
        }

        object Source
        {
            get;
        }

        string Title
        {
            get;
            set;
        }

        double Width
        {
            get;
            set;
        }

        double Height
        {
            get;
            set;
        }

        Nullable<bool> Show();
    }
}
