/*
 * Adds folder-browser settings to IWindowProxy: new-folder button visibility, a special-folder
 * start location and a path.
 */
using System;
using System.Windows;

namespace SmartIntego
{
	public interface IFolderBrowserWindowProxy : IWindowProxy
	{
		bool NewFolderButtonVisible
		{
			get;
			set;
		}

		Environment.SpecialFolder InitialDirectory
		{
			get;
			set;
		}

		string Path
		{
			get;
			set;
		}
	}
}
