/*
 * Extends IWindowProxy with system-menu visibility and a nullable dialog result.
 */
using System;
using System.Windows;


namespace SmartIntego
{
	public interface IDialogWindowProxy : IWindowProxy
	{
		bool SystemMenuVisible
		{
			get;
			set;
		}

		Nullable<bool> DialogResult
		{
			get;
			set;
		}
	}
}
