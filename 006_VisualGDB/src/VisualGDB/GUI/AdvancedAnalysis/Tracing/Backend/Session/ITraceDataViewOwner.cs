namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// Owns trace data views (tables and graphs built over the recorded events).
	/// </summary>
	public interface ITraceDataViewOwner
	{
	}
}
