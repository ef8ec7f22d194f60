/*
 * Tracepoint states, used by update requests and by live tracepoint status.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public enum TracepointState
	{
		Disabled, Enabled, Suspended
	}
}
