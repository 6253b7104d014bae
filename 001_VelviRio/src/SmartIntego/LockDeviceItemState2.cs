/*
 * Bit flags for a lock device's state; members combine, so Error | BatteryWarning is 0x06.
 */
using System;
using System.Windows;


namespace SmartIntego
{
	[Flags]
	public enum LockDeviceItemState2
	{
		Progammed 
			= 0x01,

		Error
			= 0x02,

		BatteryWarning
			= 0x04,

		Deactivated
			= 0x08,

		PermanentOpen
			= 0x10
	}
}
