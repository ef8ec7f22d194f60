using GalleRio.GUI;

namespace VisualGDB.VSPackage
{
	/// <summary>
	/// Why the advanced build log window is brought up: the user asked for it (the session host's
	/// ShowProjectBrowser), or a build reported messages into the log.
	/// </summary>
	[ActivationReasonInfo("Advanced Build Log", ActivationReasonFlags.None)]
	public enum AdvancedBuildLogActivationReason
	{
		[ActivationReasonInfo("Build log requested", ActivationReasonFlags.DirectUserRequest)]
		LogRequested,
		[ActivationReasonInfo("Build reported messages", ActivationReasonFlags.DelayedByDefault)]
		BuildMessagesReported,
	}
}
