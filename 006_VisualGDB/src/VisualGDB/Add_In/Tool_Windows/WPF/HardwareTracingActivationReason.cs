/*
 * Activation reason for Hardware Tracing: a debug session starting, with no flags.
 */
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("Hardware Tracing", ActivationReasonFlags.None)]
	public enum HardwareTracingActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.None)]
		SessionStarted,
	}
}
