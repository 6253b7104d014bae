/*
 * Lets callers configure a save-file dialog and read back the chosen file name through the
 * window's ISaveFileWindowProxy. Each property reads and writes the proxy directly.
 */
namespace VelviRio
{
    public sealed class SaveFileWindowModel : WindowModelBase
    {


        #region Private Properties
        private ISaveFileWindowProxy SaveFileWindowProxy
        {
            // Throws InvalidCastException when the base WindowProxy is some other proxy type.
            get { return (ISaveFileWindowProxy)WindowProxy; }
        }
        #endregion

        #region Public Properties
        public string Filter
        {
            get
            {
                return SaveFileWindowProxy.Filter;
            }

            set
            {
                SaveFileWindowProxy.Filter = value;
            }
        }

        public string InitialDirectory
        {
            get
            {
                return SaveFileWindowProxy.InitialDirectory;
            }

            set
            {
                SaveFileWindowProxy.InitialDirectory = value;
            }
        }

        /// <summary>
        /// Set before showing to suggest a name; after the user confirms, the dialog reports the
        /// chosen path here.
        /// </summary>
        public string FileName
        {
            get
            {
                return SaveFileWindowProxy.FileName;
            }

            set
            {
                SaveFileWindowProxy.FileName = value;
            }
        }
        #endregion


    }
}
