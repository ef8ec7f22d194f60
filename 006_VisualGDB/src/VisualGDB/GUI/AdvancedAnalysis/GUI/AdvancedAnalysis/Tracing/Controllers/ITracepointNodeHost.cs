/*
 * Host contract that exposes a tracepoint collection and accepts requests to set any number of
 * tracepoints, passed as params, to one TracepointState.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Controllers
{
	public interface ITracepointNodeHost
	{
		void RequestTracepointUpdate(TracepointState tracepointState, params ITracepointInfo2[] tracepoints);

		ITracepointCollection TracepointCollection { get; }
	}
}
