namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// What refreshing a trace viewing session found: nothing new, or new events.
	/// </summary>
	public enum UpdateStatusResult
	{
		Unchanged,
		Changed,
	}
}
