using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The tracepoints window of a tracing session: the session's tracepoints above the list of
	/// the recorded events. Selecting events selects them in the session's navigator (so the trace
	/// data window follows); a double click goes to the tracepoint's source line.
	/// </summary>
	public class TracePointsToolControl : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			ITraceViewingSession _Session;
			TracepointListView _View;

			/// <summary>The recorded events and the selected one.</summary>
			public TraceEventsController Events { get; } = new TraceEventsController();

			public ITracepointCollection Tracepoints => _Session?.Tracepoints;

			/// <summary>What the window lists: the tracepoints, all events or the selected events.</summary>
			public TracepointListView View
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
				if (_Session?.Tracepoints != null)
					_Session.Tracepoints.TracepointsChanged -= OnTracepointsChanged;
				_Session = session;
				Events.SetSession(session);
				if (_Session?.Tracepoints != null)
					_Session.Tracepoints.TracepointsChanged += OnTracepointsChanged;
				OnPropertyChanged(nameof(Tracepoints));
				ReloadEvents();
			}

			void OnTracepointsChanged(object sender, EventArgs e)
			{
				// New tracepoints bring new events; the list is brought up to date.
				Events.Refresh();
			}

			/// <summary>Reads the session's events again from the start.</summary>
			void ReloadEvents()
			{
				Events.UpdateEventList(_Session?.IterateAllEvents());
			}

			/// <summary>
			/// Shows what a request asks for: its list and, if it says so, its first or last event.
			/// </summary>
			public void ApplyView(global::ToolWindowActivationArgs request)
			{
				if (request is ShowTracepointsWindowEventArgs args)
				{
					View = args.View;
					Events.Refresh();
					Events.ApplyView(args);
				}
			}
		}

		public ControllerImpl Controller { get; }

		public TracePointsToolControl()
		{
			Controller = new ControllerImpl();
			DataContext = Controller;

			var tracepoints = new TracepointListControl();
			tracepoints.SetBinding(TracepointListControl.LogicalTracepointsProperty, new Binding(nameof(ControllerImpl.Tracepoints)));

			var events = new TraceEventListControl();
			events.SetBinding(TraceEventListControl.EventsProperty, new Binding(nameof(ControllerImpl.Events) + "." + nameof(TraceEventsController.EventList)));
			events.SetBinding(TraceEventListControl.SelectedEventProperty, new Binding(nameof(ControllerImpl.Events) + "." + nameof(TraceEventsController.SelectedEvent)) { Mode = BindingMode.TwoWay });
			events.SetBinding(TraceEventListControl.TracepointCollectionProperty, new Binding(nameof(ControllerImpl.Tracepoints)));
			events.EventsSelected += (s, e) => Controller.Events.EventsSelected(e.Events);
			events.EventDoubleClicked += (s, e) => Controller.Events.EventsDoubleClicked(e.Events);

			var hint = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
			hint.SetBinding(TextBlock.TextProperty, new Binding(nameof(ControllerImpl.Events) + "." + nameof(TraceEventsController.EmptyHint)));

			var grid = new Grid();
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
			Grid.SetRow(tracepoints, 0);
			var splitter = new GridSplitter { Height = 4, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows };
			Grid.SetRow(splitter, 1);
			Grid.SetRow(hint, 2);
			Grid.SetRow(events, 3);
			grid.Children.Add(tracepoints);
			grid.Children.Add(splitter);
			grid.Children.Add(hint);
			grid.Children.Add(events);
			Content = grid;
		}

		/// <summary>
		/// Shows the tracepoints and events of a session.
		/// </summary>
		public void Initialize(ITraceViewingSession session)
		{
			Controller.SetSession(session);
		}
	}
}
