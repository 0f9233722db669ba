/*
 * Declares two application choices; an unset SelreVo defaults to ATWS, value zero.
 */
namespace TalnoRex
{
	public enum SelreVo
	{
		ATWS,
		CBR
	}
}
