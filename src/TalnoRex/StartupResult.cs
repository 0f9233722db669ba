/*
 * Declares six startup outcomes numbered 0–5 in order; an unset value means Exit.
 */
namespace TalnoRex
{
	public enum StartupResult
	{
		Exit,
		Failed,
		Inactive,
		RegisterWorkstation,
		Start,
		Updated
	}
}
