/*
 * Chooses how startup debugging is handled: a fixed, soft or hard breakpoint, or a timed break-in.
 */
namespace VisualGDB.Backend.Subsystems.Debugging
{
	public enum StartupDebuggingWorkaroundMode
	{
		FixedBreakpoint,
		SoftBreakpoint,
		HardBreakopint,
		TimedBreakIn,
	}
}
