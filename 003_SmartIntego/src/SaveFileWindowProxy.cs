/*
 * Wraps one Win32 SaveFileDialog created in the constructor and forwards Title, Filter,
 * InitialDirectory and FileName to it, so values set before Show prefill the dialog and FileName
 * holds the chosen target afterwards. Source exposes the dialog itself, DataContext is only
 * stored, and Width and Height throw.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace SmartIntego
{
	public sealed class SaveFileWindowProxy : ISaveFileWindowProxy
	{
		private readonly SaveFileDialog _saveFileDialog;

		public SaveFileWindowProxy() => _saveFileDialog = new SaveFileDialog();

		public Object Source => _saveFileDialog;

		public Object DataContext { get; set; }

		public String Title { get => _saveFileDialog.Title; set => _saveFileDialog.Title = value; }

		public String Filter { get => _saveFileDialog.Filter; set => _saveFileDialog.Filter = value; }

		public String InitialDirectory { get => _saveFileDialog.InitialDirectory; set => _saveFileDialog.InitialDirectory = value; }

		public String FileName { get => _saveFileDialog.FileName; set => _saveFileDialog.FileName = value; }

		public Double Width { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		public Double Height { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		/// <summary>
		/// Modal over the main window; returns true when a file name is confirmed and false when
		/// cancelled, and needs Application.Current to be non-null.
		/// </summary>
		public Boolean? Show() => _saveFileDialog.ShowDialog(Application.Current.MainWindow);
	}
}
