/*
 * Message kinds with implicit values 0 to 4, where None is the default value.
 */
using System.Windows;


namespace SmartIntego
{
	public enum MessageType
	{
		None,
		Error,
		Warning,
		Info,
		Question
	}
}
