/*
 * Declares two handoff outcomes; an unset HandoffResult equals Visible, its zero value.
 */
namespace TalnoRex
{
	public enum HandoffResult
	{
		Visible,
		Exited
	}
}
