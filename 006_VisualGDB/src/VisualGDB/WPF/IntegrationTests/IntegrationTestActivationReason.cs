/*
 * Two labelled reasons for activating integration tests: a recording session start, which is
 * implicit by default, and a playback session start, which has no flag.
 */
using GalleRio.GUI;

namespace VisualGDB.WPF.IntegrationTests
{
	[ActivationReasonInfo("Embedded Integration Tests", ActivationReasonFlags.None)]
	public enum IntegrationTestActivationReason
	{
		[ActivationReasonInfo("Debug Session Starting (recording tests)", ActivationReasonFlags.ImplicitByDefault)]
		RecordingSessionStarted,
		[ActivationReasonInfo("Debug Session Starting (replaying tests)", ActivationReasonFlags.None)]
		PlaybackSessionStarted,
	}
}
