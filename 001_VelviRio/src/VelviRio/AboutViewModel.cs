/*
 * Supplies the about dialog's content from assembly metadata and sets up its host window. The
 * constructor registers itself as the dialog's view, then sets the window title and a 500 by 350
 * size. The read-only properties read the metadata again on every get.
 */
using VelviRio.Properties;
using System;

namespace VelviRio
{
    public sealed class AboutViewModel : ViewModelBase
    {
        #region Private Fields

        private readonly DialogWindowModel _dialogWindow;

        #endregion

        #region Public Constructors

        public AboutViewModel(DialogWindowModel dialogWindow)
        {
            if (dialogWindow == null) throw new ArgumentNullException("dialogWindow");

            _dialogWindow = dialogWindow;
            _dialogWindow.View = this;
            // The arguments are placed out of order: Resources.About comes first, then the
            // assembly title, then "V" and the version. With title Rio and version 1.2 this gives
            // "<About text> - Rio V1.2".
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", 
                Utilities.GetAssemblyTitle(),
                Utilities.GetAssemblyVersion(),
                Resources.About);

            _dialogWindow.Height = 350;
            _dialogWindow.Width = 500;
        }

        #endregion

        #region Public Properties

        public string Title
        {
            get { return Utilities.GetAssemblyTitle(); }
        }

        public string Version
        {
            get { return Utilities.GetAssemblyVersionString(); }
        }

        public string Description
        {
            get { return Utilities.GetAssemblyDescription(); }
        }

        public string Product
        {
            get { return Utilities.GetAssemblyProduct(); }
        }

        public string Copyright
        {
            get { return Utilities.GetAssemblyCopyright(); }
        }

        public string Company
        {
            get { return Utilities.GetAssemblyCompany(); }
        }

        /// <summary>
        /// The link shows the company name while pointing at the address that LinkUri returns.
        /// </summary>
        public string LinkText
        {
            get { return Company; }
        }

        public string LinkUri
        {
            get { return "http://www.vendor.example/"; }
        }

        #endregion
    }
}
