/*
 * Three labelled reasons for activating the software tracing view. Each attribute's flag makes
 * activation plain, implicit or delayed by default.
 */
using GalleRio.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	[ActivationReasonInfo("Software Tracing", ActivationReasonFlags.None)]
	public enum SoftwareTracingActivationReason
	{
		[ActivationReasonInfo("Tracing Session Started", ActivationReasonFlags.None)]
		SessionStarted,
		[ActivationReasonInfo("Traceable Project Loaded", ActivationReasonFlags.ImplicitByDefault)]
		TraceableProjectOpened,
		[ActivationReasonInfo("Trace Data Window Enabled", ActivationReasonFlags.DelayedByDefault)]
		TraceDataWindow,
	}
}
