/*
 * Adds open-file fields to the window proxy: filter, starting folder and selected file name.
 */
namespace SmartIntego
{
    public interface IOpenFileWindowProxy : IWindowProxy
    {
        string Filter
        {
            get;
            set;
        }

        string InitialDirectory
        {
            get;
            set;
        }

        string FileName
        {
            get;
            set;
        }
    }
}
