/*
 * Three labelled reasons for activating the visual watch view: a session start with or without
 * existing watches, and a watch being added. Each carries its default activation flag.
 */
using GalleRio.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
	[ActivationReasonInfo("Visual Watch", ActivationReasonFlags.None)]
	public enum VisualWatchActivationReason
	{
		[ActivationReasonInfo("Debug Session Starting (has existing watches)", ActivationReasonFlags.ImplicitByDefault)]
		SessionStartedWithWatches,
		[ActivationReasonInfo("Debug Session Starting (has no watches)", ActivationReasonFlags.DelayedByDefault)]
		SessionStartedWithNoWatches,
		[ActivationReasonInfo("Watch added", ActivationReasonFlags.DirectUserRequest)]
		WatchAdded,
	}
}
