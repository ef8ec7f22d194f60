/*
 * Change-notifying navigator over trace events. It keeps the selected tracepoints and the selected
 * events, each with a setter that takes a reason and a matching changed event. It moves between
 * events by mode and direction, and can attach an event list model with its own change event.
 */
using System;
using System.ComponentModel;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITraceEventNavigator: INotifyPropertyChanged
	{
		bool CanNavigate { get; }

		void Navigate(NavigationMode mode, ToggleState2 direction);
		string CurrentEventLabel { get; }
		ITracepointInfo2[] SelectedTracepoints { get; }

		ITraceEvent[] SelectedEvents { get; }
		bool SelectedTracepointsHaveNoEvents { get; }
		void SetSelectedTracepoints(ConsoleColorMode reason, params ITracepointInfo2[] tracepoints);
		/// <summary>
		/// The caller passes the no-events flag together with the events it chose;
		/// SelectedTracepointsHaveNoEvents exposes that flag.
		/// </summary>
		void SetSelectedEvents(LogLevel3 reason, bool selectedTracepointsHaveNoEvents, params ITraceEvent[] events);
		event EventHandler<TracepointSelectionEventArgs> SelectedTracepointsChanged;
		event EventHandler<EventSelectionEventArgs> SelectedEventsChanged;

		EventListModel AttachedEventList { get; set; }
		event EventHandler AttachedEventListChanged;
	}
}
