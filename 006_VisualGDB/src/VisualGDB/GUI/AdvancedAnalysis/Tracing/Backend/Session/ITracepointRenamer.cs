/*
 * Reads a tracepoint's name override; ITracepointCollection extends this.
 */
using VisualGDB.GUI.AdvancedAnalysis.RealTimeWatch.Backend;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITracepointRenamer
	{
		string GetTracepointNameOverride(ITracepointInfo2 tracepoint);
	}
}
