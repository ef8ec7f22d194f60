/*
 * Activation reasons for the console windows. A mode change and a session end count as direct user
 * requests, a session start is implicit by default, and an opened output channel carries no flags.
 */
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("Console Windows", ActivationReasonFlags.None)]
	public enum ConsoleActivationReason
	{
		[ActivationReasonInfo("Window Mode Changed", ActivationReasonFlags.DirectUserRequest)]
		MultiWindowModeChanged,
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		DebugSessionStarted,
		[ActivationReasonInfo("Debug Session Ended", ActivationReasonFlags.DirectUserRequest)]
		DebugSessionEnded,
		[ActivationReasonInfo("Output Channel Opened", ActivationReasonFlags.None)]
		ConsoleChanged,
	}
}
