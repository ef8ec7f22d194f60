/*
 * Declares three enums for debugger session handling. In KnownStopReason, BreakpointHit and
 * BreakpointReached equal Breakpoint (0), so comparisons against any of the three match the same
 * stops, and a switch may use only one of them as a case label.
 */
using System.Windows;
using System.Windows.Forms;
using MeldeTia;
namespace GDBController
{
	public enum GDBTimeoutDecision
	{
		None,
		AbortCommand,
		StopSession,
	}

	public enum ExitAction
	{
		None,
		KillApp,
		Disconnect,
		Detach,
	}

	public enum KnownStopReason
	{
		Breakpoint,
		DataBreakpoint,
		Exited,
		SharedLibraryEvent,
		SignalReceived,
		StepComplete,
		EntryPoint,
		BreakInCompleted,
		Catchpoint,
		Other,
		// Other names the session code uses for a breakpoint stop.
		BreakpointHit = Breakpoint,
		BreakpointReached = Breakpoint,
	}
}
