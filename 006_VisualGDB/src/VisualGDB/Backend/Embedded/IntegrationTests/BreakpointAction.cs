/*
 * Names what to do with a breakpoint: delete, enable or disable it.
 */
namespace VisualGDB.Backend.Embedded.IntegrationTests
{
	public enum BreakpointAction
	{
		Delete,
		Enable,
		Disable
	}
}
