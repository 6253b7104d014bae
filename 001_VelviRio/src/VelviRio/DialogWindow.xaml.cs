/*
 * Lets a dialog hide or show its title-bar system menu by toggling the SYSMENU bit in the native
 * window style. The flag can be set before the native handle exists. OnSourceInitialized captures
 * the handle and then applies a hidden state, while later setter calls apply it at once.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace VelviRio
{
	public partial class DialogWindow
	{
		private IntPtr _hWnd;
		private bool _systemMenuVisible = true;

		public DialogWindow()
		{
			InitializeComponent();
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			this._hWnd = new WindowInteropHelper(this).Handle;

			if (!this._systemMenuVisible)
				this.SetSystemMenuVisible(false);
		}

		public bool SystemMenuVisible
		{
			get { return this._systemMenuVisible; }
			set
			{
				this._systemMenuVisible = value;
				this.SetSystemMenuVisible(value);
			}
		}

		private void SetSystemMenuVisible(bool value)
		{
			try
			{
				int iStyle = NativeMethods.GetWindowLong(this._hWnd, GWL.STYLE);
				// Reads the current style and ORs in or masks out only the SYSMENU bit, leaving
				// every other style bit as it was.
				NativeMethods.SetWindowLong(this._hWnd, GWL.STYLE, new IntPtr(value ? iStyle | WS.SYSMENU : iStyle & ~WS.SYSMENU));
			}
			catch (Exception)
			{
			}
		}
	}
}
