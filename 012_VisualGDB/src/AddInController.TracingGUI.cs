using System;
using GalleRio;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.VSPackage;
using VisualGDBExtensibility;

internal partial class AddInController
{
	/// <summary>
	/// The GUI services tracing uses inside the IDE: its sources open in the editor, its requests
	/// for the Tracepoints and Trace Data windows bring those windows up, and a trace viewing
	/// session is shown in them and in the trace data view panes.
	/// </summary>
	internal partial class TracingHost : ITracingGUIHost
	{
		readonly AddInController _Controller;

		public TracingHost(AddInController controller)
		{
			_Controller = controller;
		}

		/// <summary>Opens the file with the caret on the (1-based) line.</summary>
		public void GoToLocation(FileAndLine location, Alignment mode)
		{
			if (string.IsNullOrEmpty(location.File))
				return;
			(_Controller.outputPaneManager as DebuggerToolHost)?.OpenDocumentAt(location.File, location.Line - 1);
		}

		/// <summary>Brings up the Tracepoints or Trace Data window and hands it the request.</summary>
		public void DisplayView(ToolWindowActivationArgs request)
		{
			switch (request.Window)
			{
				case Mode.Tracepoints:
					_Controller.Package.ShowAdvancedToolWindow<TracePointsToolControl, TracepointListWindow>(0).Controller.ApplyView(request);
					break;
				case Mode.TraceData:
					_Controller.Package.ShowAdvancedToolWindow<TraceDataToolControl, TraceDataWindow>(0).Controller.ApplyView(request);
					break;
			}
		}

		/// <summary>
		/// Reports to this host from now on, and shows the session in the Tracepoints and Trace Data
		/// windows and in the trace data view panes until the returned handle is disposed.
		/// </summary>
		public IReplaySessionHandle StartTraceViewingSession(ITracingSession session)
		{
			session.Host = this;
			(_Controller.Package.FindToolWindow(typeof(TracepointListWindow), 0, true) as TracepointListWindow)?.GetControl(true).Initialize(session);
			(_Controller.Package.FindToolWindow(typeof(TraceDataWindow), 0, true) as TraceDataWindow)?.GetControl(true).Initialize(session);
			_GUIProcessor.AttachViewingSession(session as ITraceViewingSession);
			return new ReplaySessionHandle(this, session);
		}

		public void DisplayMemoryBlock(IViewableMemoryBlock block)
		{
			throw new NotSupportedException("The IDE's memory windows show the memory of a debugged program, not a traced memory block");
		}

		public void DisplayDataView(ITraceDataViewBase view)
		{
			throw new NotSupportedException("Trace data views are shown in the trace data view panes of the trace file");
		}

		class ReplaySessionHandle : IReplaySessionHandle
		{
			readonly TracingHost _Host;
			ITracingSession _Session;

			public bool IsActive => _Session != null;

			public event EventHandler Stopped;

			public ReplaySessionHandle(TracingHost host, ITracingSession session)
			{
				_Host = host;
				_Session = session;
			}

			/// <summary>Takes the session off the windows (if it is still the one shown) and closes it.</summary>
			public void Dispose()
			{
				var session = _Session;
				if (session == null)
					return;
				_Session = null;
				if (_Host._GUIProcessor.Session == session)
					_Host._GUIProcessor.AttachViewingSession(null);
				Stopped?.Invoke(this, EventArgs.Empty);
				session.Dispose();
			}
		}
	}
}
