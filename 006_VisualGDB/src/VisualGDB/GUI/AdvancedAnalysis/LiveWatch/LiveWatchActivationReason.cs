/*
 * Three labelled reasons for activating live watch. Both session-start reasons are implicit by
 * default, while adding a live watch carries no flag.
 */
using GalleRio.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	[ActivationReasonInfo("Live Watch", ActivationReasonFlags.None)]
	public enum LiveWatchActivationReason
	{
		[ActivationReasonInfo("Debug Session Starting (has existing watches)", ActivationReasonFlags.ImplicitByDefault)]
		SessionStartingWithVariables,
		[ActivationReasonInfo("Debug Session Starting (no existing watches)",  ActivationReasonFlags.ImplicitByDefault)]
		SessionStartingWithNoVariables,
		[ActivationReasonInfo("Live Watch Added", ActivationReasonFlags.None)]
		LiveWatchAdded,
	}
}
