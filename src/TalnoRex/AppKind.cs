/*
 * Declares two application choices; an unset AppKind defaults to ATWS, value zero.
 */
namespace TalnoRex
{
	public enum AppKind
	{
		ATWS,
		CBR
	}
}
