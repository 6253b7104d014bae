/*
 * Log levels whose numeric values rise with detail, from None at 0 to Trace at 4.
 */
namespace SmartIntego
{
	public enum Verbosity
	{
		None		= 0,
		Error		= 1,
		Warning		= 2,
		Info		= 3,
		Trace		= 4
	}
}
