namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// Why a build log was completed or shown: the build succeeded, failed or was canceled, or a
	/// new build has just produced it.
	/// </summary>
	public enum BuildCompletionReason
	{
		Successful,
		Failed,
		Canceled,
		NewBuild,
	}
}
