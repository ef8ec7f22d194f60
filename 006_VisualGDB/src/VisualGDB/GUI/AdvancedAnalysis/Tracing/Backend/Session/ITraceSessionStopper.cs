/*
 * A single operation that stops a trace session.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITraceSessionStopper
	{
		void StopSession();
	}
}
