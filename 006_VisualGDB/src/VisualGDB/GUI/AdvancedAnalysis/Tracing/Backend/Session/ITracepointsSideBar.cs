/*
 * Starts adding a tracepoint at a one-based line, with a cancel callback.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITracepointsSideBar
	{
		bool BeginAddingTracepointAtLine(int oneBasedLine, Action cancelCallback);
	}
}
