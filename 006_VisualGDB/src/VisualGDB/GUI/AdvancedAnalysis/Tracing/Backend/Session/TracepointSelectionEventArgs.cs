using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// The tracepoints that became selected, and who selected them.
	/// </summary>
	public class TracepointSelectionEventArgs : EventArgs
	{
		public readonly ITracepointInfo2[] SelectedTracepoints;
		public readonly ConsoleColorMode Reason;

		public TracepointSelectionEventArgs(ConsoleColorMode reason, ITracepointInfo2[] selectedTracepoints)
		{
			Reason = reason;
			SelectedTracepoints = selectedTracepoints;
		}
	}
}
