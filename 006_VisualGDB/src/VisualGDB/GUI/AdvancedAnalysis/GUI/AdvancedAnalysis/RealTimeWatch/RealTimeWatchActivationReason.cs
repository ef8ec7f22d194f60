/*
 * Lists three reasons for activating the real-time watch view. Each has a display label and a flag
 * that sets its default behaviour: implicit, delayed or direct user request.
 */
using GalleRio.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	[ActivationReasonInfo("Real-time Watch", ActivationReasonFlags.None)]
	public enum RealTimeWatchActivationReason
	{
		[ActivationReasonInfo("Debug Session Starting", ActivationReasonFlags.ImplicitByDefault)]
		CompatibleSessionStarted,
		/// <summary>
		/// This is the same session-start event as the value above, but flagged as delayed by
		/// default rather than implicit.
		/// </summary>
		[ActivationReasonInfo("Debug Session Starting (real-time watch disabled)", ActivationReasonFlags.DelayedByDefault)]
		IncompatibleSessionStarted,
		[ActivationReasonInfo("Real-time Watch Added", ActivationReasonFlags.DirectUserRequest)]
		WatchAdded,
	}
}
