using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The trace data window of a tracing session: the data recorded by the event selected in the
	/// session's navigator (in the tracepoints window), as a tree of traced values.
	/// </summary>
	public class TraceDataToolControl : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;
			ITraceViewingSession _Session;
			StructuredTraceData _Data;
			ITracepointInfo2 _Tracepoint;
			ITraceEvent _Event;
			TracepointDataView _View;
			string _Error;

			/// <summary>The data of the selected event; null when no event is selected.</summary>
			public StructuredTraceData Data
			{
				get => _Data;
				private set
				{
					_Data = value;
					OnPropertyChanged(nameof(Data));
				}
			}

			/// <summary>The tracepoint that recorded the selected event.</summary>
			public ITracepointInfo2 Tracepoint
			{
				get => _Tracepoint;
				private set
				{
					_Tracepoint = value;
					OnPropertyChanged(nameof(Tracepoint));
				}
			}

			/// <summary>What the window shows above the data: no event, or why loading failed.</summary>
			public string StatusText
			{
				get => _Error ?? (_Event == null ? "Select an event in the tracepoints window to see its data." : null);
			}

			/// <summary>What the window shows: the event's data or its tracepoint's properties.</summary>
			public TracepointDataView View
			{
				get => _View;
				set
				{
					_View = value;
					OnPropertyChanged(nameof(View));
				}
			}

			internal void SetSession(ITraceViewingSession session)
			{
				if (_Session?.Navigator != null)
					_Session.Navigator.SelectedEventsChanged -= OnSelectedEventsChanged;
				_Session = session;
				if (_Session?.Navigator != null)
					_Session.Navigator.SelectedEventsChanged += OnSelectedEventsChanged;
				ShowEvent(_Session?.Navigator?.SelectedEvents?.FirstOrDefault());
			}

			void OnSelectedEventsChanged(object sender, EventSelectionEventArgs e)
			{
				// The navigator may report from another thread.
				_Dispatcher.BeginInvoke(new Action(() => ShowEvent(e.SelectedEvents?.FirstOrDefault())));
			}

			void ShowEvent(ITraceEvent evt)
			{
				_Event = evt;
				_Error = null;
				try
				{
					Data = evt == null ? null : _Session?.LoadEventData(evt);
					Tracepoint = evt?.Tracepoint?.LogicalTracepoint;
				}
				catch (Exception ex)
				{
					Data = null;
					Tracepoint = null;
					_Error = "Failed to load the event data: " + ex.Message;
				}
				OnPropertyChanged(nameof(StatusText));
			}

			/// <summary>
			/// Shows what a request asks for (the event data or the tracepoint properties).
			/// </summary>
			public void ApplyView(global::ToolWindowActivationArgs request)
			{
				if (request is ShowTraceDataWindowEventArgs args)
					View = args.View;
			}
		}

		public ControllerImpl Controller { get; }

		public TraceDataToolControl()
		{
			Controller = new ControllerImpl();
			DataContext = Controller;

			var status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
			status.SetBinding(TextBlock.TextProperty, new Binding(nameof(ControllerImpl.StatusText)));
			DockPanel.SetDock(status, Dock.Top);

			var viewer = new TracedDataViewer();
			viewer.SetBinding(TracedDataViewer.DataProperty, new Binding(nameof(ControllerImpl.Data)));
			viewer.SetBinding(TracedDataViewer.AssociatedTracepointProperty, new Binding(nameof(ControllerImpl.Tracepoint)));

			var panel = new DockPanel();
			panel.Children.Add(status);
			panel.Children.Add(viewer);
			Content = panel;
		}

		/// <summary>
		/// Shows the data of the events selected in a session.
		/// </summary>
		public void Initialize(ITraceViewingSession session)
		{
			Controller.SetSession(session);
		}
	}
}
