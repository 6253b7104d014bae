/*
 * Wraps one Microsoft.Win32 SaveFileDialog behind ISaveFileWindowProxy. The title, filter, initial
 * directory and file name go straight to the dialog, and Show opens it modally over the main
 * window. The dialog is created once in the constructor and reused, so settings and the last file
 * name carry over between Show calls.
 */
using Microsoft.Win32;
using System;
using System.Windows;

namespace VelviRio
{
    public sealed class SaveFileWindowProxy : ISaveFileWindowProxy
    {
        #region Private Fields
        private readonly SaveFileDialog _saveFileDialog;
        #endregion

        #region Public Constructors

        public SaveFileWindowProxy()
        {
            _saveFileDialog = new SaveFileDialog();
        }

        #endregion

        #region Public Properties
        public object Source
        {
            // Returns the wrapped SaveFileDialog itself.
            get { return _saveFileDialog; }
        }

        /// <summary>
        /// The value is only stored; nothing here passes it to the dialog.
        /// </summary>
        public object DataContext { get; set; }

        public string Title
        {
            get
            {
                return _saveFileDialog.Title;
            }

            set
            {
                _saveFileDialog.Title = value;
            }
        }

        public string Filter
        {
            get { return _saveFileDialog.Filter; }
            set { _saveFileDialog.Filter = value; }
        }

        public string InitialDirectory
        {
            get { return _saveFileDialog.InitialDirectory; }
            set { _saveFileDialog.InitialDirectory = value; }
        }

        public string FileName
        {
            get { return _saveFileDialog.FileName; }
            set { _saveFileDialog.FileName = value; }
        }

        /// <summary>
        /// This proxy has no dialog size to set, so both size properties throw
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

        #endregion

        #region Public Methods
        public bool? Show()
        {
            // Returns true when the user confirms a file and false on cancel, with MainWindow as
            // the owner.
            return _saveFileDialog.ShowDialog(Application.Current.MainWindow);
        }
        #endregion


    }
}
