/*
 * Lets tracing code drive the GUI: go to a file and line with an alignment, show a tool window,
 * and display a memory block or a data view. Starting a trace viewing session returns a handle
 * that is disposable.
 */
using VisualGDBExtensibility;
using GalleRio;
using VisualGDB.Backend;

namespace VisualGDB.Backend.Subsystems
{
	public interface ITracingGUIHost
	{
		void GoToLocation(FileAndLine location, Alignment mode);
		void DisplayView(ToolWindowActivationArgs request);
		IReplaySessionHandle StartTraceViewingSession(ITracingSession session);
		void DisplayMemoryBlock(IViewableMemoryBlock block);
		void DisplayDataView(ITraceDataViewBase view);
	}
}
