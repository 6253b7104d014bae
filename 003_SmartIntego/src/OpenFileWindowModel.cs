/*
 * Gives a window model typed access to an open-file dialog's filter, starting folder and chosen
 * file, forwarding every read and write to the base class's WindowProxy.
 */
using System;

namespace SmartIntego
{
	public sealed class OpenFileWindowModel : WindowModelBase
	{
		/// <summary>
		/// The cast throws InvalidCastException if WindowProxy is not an IOpenFileWindowProxy.
		/// </summary>
		private IOpenFileWindowProxy OpenFileWindowProxy => (IOpenFileWindowProxy) WindowProxy;

		public String Filter { get => OpenFileWindowProxy.Filter; set => OpenFileWindowProxy.Filter = value; }

		public String InitialDirectory { get => OpenFileWindowProxy.InitialDirectory; set => OpenFileWindowProxy.InitialDirectory = value;}
		
		public String FileName { get => OpenFileWindowProxy.FileName; set => OpenFileWindowProxy.FileName = value; }
	}
}
