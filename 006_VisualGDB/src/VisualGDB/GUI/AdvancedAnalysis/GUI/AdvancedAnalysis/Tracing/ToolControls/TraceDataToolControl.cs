using System;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VelmeNex.WPF.Basics;
using VisualGDB.Add_In;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The Trace Data tool window's control: the data that the tracepoints of the tracing session recorded. It is
	/// attached to a session by Initialize; the tracing GUI host brings it up through the
	/// controller's ApplyView. The Tracepoints window's control is the same with its own texts.
	/// </summary>
	public class TraceDataToolControl : StatusToolControl
	{
		/// <summary>The session the window shows and the last request that brought it up.</summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			ITracingSession _Session;
			ToolWindowActivationArgs _LastRequest;

			public ITracingSession Session
			{
				get { return _Session; }
				internal set
				{
					_Session = value;
					OnPropertyChanged(nameof(Session));
				}
			}

			/// <summary>The request that last brought the window up (which window, how it was activated).</summary>
			public ToolWindowActivationArgs LastRequest => _LastRequest;

			/// <summary>Raised when a request to bring the window up arrives.</summary>
			public event EventHandler<ToolWindowActivationArgs> ViewRequested;

			/// <summary>Takes a request of the tracing GUI host to show this window.</summary>
			public void ApplyView(ToolWindowActivationArgs e)
			{
				_LastRequest = e ?? throw new ArgumentNullException(nameof(e));
				OnPropertyChanged(nameof(LastRequest));
				ViewRequested?.Invoke(this, e);
			}
		}

		readonly string _NoSessionText;

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public TraceDataToolControl()
			: this("Trace Data is not available.", "Start a tracing session to see the traced data.")
		{
		}

		protected TraceDataToolControl(string unavailableText, string noSessionText)
			: base(unavailableText)
		{
			_NoSessionText = noSessionText;
			Content = _Status;
			Controller.ViewRequested += (s, e) => UpdateStatus(false);
			UpdateStatus(false);
		}

		/// <summary>Attaches the window to a tracing session (a live one or the replay of a trace file).</summary>
		public void Initialize(ITracingSession session)
		{
			Controller.Session = session;
			UpdateStatus(false);
		}

		protected override string StatusText => Controller.Session == null ? _NoSessionText : "Tracing session: " + Controller.Session;
	}
}
