/*
 * Adds save-file dialog settings to IWindowProxy: a filter string, a start directory and a file
 * name.
 */
using System.Windows;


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
