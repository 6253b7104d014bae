/*
 * Mirrors the open-file proxy's filter, starting folder and file name, but for a save dialog.
 */
namespace SmartIntego
{
    public interface ISaveFileWindowProxy : IWindowProxy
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
