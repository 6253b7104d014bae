/*
 * Single lock item states, not flags: Default is 0, New is 1, and the other states lie at 0x64 and
 * above.
 */
using System.Windows;


namespace SmartIntego
{
	public enum LockItemState2
	{
		Default
			= 0x00,

		New
			= 0x01,

		Progammed
			= 0x64,

		Error
			= 0x65,

		BatteryWarning
			= 0x67,

		Deactivated
			= 0x68,

		PermanentOpen
			= 0x69
	}
}
