using System;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// A tracing session as the tracing test window drives it: the viewing session it runs over,
	/// whose tracepoints, tracepoint editor and GUI host it hands out.
	/// </summary>
	public class TraceSession : ITracingSession
	{
		public readonly ITraceViewingSession Session;

		public TraceSession(ITraceViewingSession session)
		{
			Session = session ?? throw new ArgumentNullException(nameof(session));
		}

		public ITracepointCollection Tracepoints => Session.Tracepoints;
		public ITracepointEditController EditController => Session.EditController;

		public ITracingGUIHost Host
		{
			get => Session.Host;
			set => Session.Host = value;
		}

		public void Start(bool restart = false) => Session.Start(restart);

		public void Dispose() => Session.Dispose();
	}
}
