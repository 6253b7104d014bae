/*
 * Wraps one Win32 OpenFileDialog created in the constructor and forwards Title, Filter,
 * InitialDirectory and FileName to it, so values set before Show prefill the dialog and FileName
 * holds the chosen file afterwards. Source exposes the dialog itself, DataContext is only stored,
 * and Width and Height throw.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace SmartIntego
{
	public sealed class OpenFileWindowProxy : IOpenFileWindowProxy
	{
		private readonly OpenFileDialog _openFileDialog;

		public OpenFileWindowProxy() => _openFileDialog = new OpenFileDialog();

		public Object Source => _openFileDialog;

		public Object DataContext { get; set; }

		public String Title { get => _openFileDialog.Title;  set => _openFileDialog.Title = value; }

		public String Filter { get => _openFileDialog.Filter; set => _openFileDialog.Filter = value; }

		public String InitialDirectory { get => _openFileDialog.InitialDirectory; set => _openFileDialog.InitialDirectory = value; }

		public String FileName { get => _openFileDialog.FileName; set => _openFileDialog.FileName = value; }

		public Double Width { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		public Double Height { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		/// <summary>
		/// Modal over the main window; returns true when a file is confirmed and false when
		/// cancelled, and needs Application.Current to be non-null.
		/// </summary>
		public Boolean? Show() => _openFileDialog.ShowDialog(Application.Current.MainWindow);
	}
}
