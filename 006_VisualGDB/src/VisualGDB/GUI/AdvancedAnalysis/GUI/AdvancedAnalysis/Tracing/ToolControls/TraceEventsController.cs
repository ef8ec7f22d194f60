/*
 * Backs a trace-event list view over a caching reader built from an indexed source. When the
 * session's navigator has an attached event list, that list and its filter are shown instead of
 * the reader's. Selection flows both ways: local selections are pushed to the navigator and may
 * ask the host to show the event data view, and navigator selection changes are copied back unless
 * their reason is Info. SetSession wires the navigator events, UpdateEventList swaps the reader,
 * and Refresh pulls in new events, selecting the last one if nothing is selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;

public class TraceEventsController : NotifyPropertyChangedImpl, IDisposableFactory
{
	private CachingTraceEventReader _TraceEvents;

	private ITraceEvent _SelectedEvent;

	private ITraceViewingSession _Session;

	public CachingTraceEventReader TraceEvents
	{
		get
		{
			return _TraceEvents;
		}
		set
		{
			if (_TraceEvents != value)
			{
				// The incoming reader imports the outgoing reader's state before replacing it. The
				// four notifications cover every property that reads the reader.
				value?.ImportState(_TraceEvents);
				_TraceEvents = value;
				OnPropertyChanged("EmptyHint");
				OnPropertyChanged("EventList");
				OnPropertyChanged("Filter");
				OnPropertyChanged("TraceEvents");
			}
		}
	}

	/// <summary>
	/// An attached navigator list takes precedence; the reader's events are used when any link in
	/// that chain is null.
	/// </summary>
	public ObservableCollection<ITraceEvent> EventList => _Session?.Navigator?.AttachedEventList?.Events ?? TraceEvents?.Events;

	public VelmeNex.WPF.SmartTextEditors.IFilterController Filter => _Session?.Navigator?.AttachedEventList?.FilterController ?? TraceEvents?.FilterController;

	public string AttachedEventListText => _Session?.Navigator?.AttachedEventList?.Text;

	public bool CanRefreshAttachedEvents => _Session?.ViewManager?.CanRefresh == true;

	public ITraceEvent SelectedEvent
	{
		get
		{
			return _SelectedEvent;
		}
		set
		{
			SetSelectedEvent(value, LogLevel3.Info);
		}
	}

	/// <summary>
	/// With pulseNull, bindings first see a null selection, so a change is raised even if evt
	/// equals the current selection.
	/// </summary>
	internal void SetSelectedEvent(ITraceEvent evt, LogLevel3 reason, bool pulseNull = false)
	{
		if (pulseNull)
		{
			_SelectedEvent = null;
			OnPropertyChanged("SelectedEvent");
		}
		_SelectedEvent = evt;
		_Session?.Navigator?.SetSelectedEvents(reason, TraceEvents?.IsEmpty ?? false, evt);
		OnPropertyChanged("SelectedEvent");
		// Selections with reason Notice, or a null event, do not open the event data view.
		if (reason != LogLevel3.Notice && evt != null)
		{
			_Session?.Host?.DisplayView(new ShowTraceDataWindowEventArgs(TracepointDataView.EventData));
		}
	}

	private void Controller_SelectedEventsChanged(object sender, EventSelectionEventArgs e)
	{
		// Info is the reason used by the SelectedEvent setter and EventsSelected, so those
		// selections are not copied back over _SelectedEvent.
		if (e.Reason != LogLevel3.Info)
		{
			_SelectedEvent = e.SelectedEvent;
			OnPropertyChanged("SelectedEvent");
		}
	}

	public string EmptyHint
	{
		get
		{
			if (_TraceEvents == null)
			{
				return "Please select one or more tracepoints to view their events.";
			}
			if (_TraceEvents.IsEmpty)
			{
				return "The selected tracepoints have not reported any events";
			}
			return null;
		}
	}

	public ITraceAnnotationManager AnnotationManager => _Session?.AnnotationManager;

	public void SetSession(ITraceViewingSession session)
	{
		// Handlers are detached from the old navigator before the switch, so events from the
		// previous session no longer reach this controller.
		if (_Session?.Navigator != null)
		{
			_Session.Navigator.SelectedEventsChanged -= Controller_SelectedEventsChanged;
			_Session.Navigator.AttachedEventListChanged -= Navigator_AttachedEventListChanged;
		}
		_Session = session;
		if (_Session?.Navigator != null)
		{
			_Session.Navigator.SelectedEventsChanged += Controller_SelectedEventsChanged;
			_Session.Navigator.AttachedEventListChanged += Navigator_AttachedEventListChanged;
		}
		OnPropertyChanged("TracepointEditController");
		OnPropertyChanged("AnnotationManager");
		// The reader is cleared and the attached-list notifications are raised directly, so
		// bindings re-read everything from the new session.
		TraceEvents = null;
		Navigator_AttachedEventListChanged(null, null);
	}

	private void Navigator_AttachedEventListChanged(object sender, EventArgs e)
	{
		OnPropertyChanged("EventList");
		OnPropertyChanged("AttachedEventListText");
		OnPropertyChanged("CanRefreshAttachedEvents");
		OnPropertyChanged("Filter");
	}

	public ITracepointEditController TracepointEditController => _Session?.EditController;

	public void Refresh()
	{
		if (TraceEvents?.UpdateCollection() == true)
		{
			OnPropertyChanged("EmptyHint");
			// New events are auto-selected only when nothing is selected, so an existing user
			// selection is kept.
			if (_SelectedEvent == null)
			{
				ITraceEvent iTraceEvent = TraceEvents?.Events?.LastOrDefault();
				if (iTraceEvent != null)
				{
					SetSelectedEvent(iTraceEvent, LogLevel3.Verbose);
				}
			}
		}
	}

	internal void EventsSelected(ITraceEvent[] events)
	{
		_Session?.Navigator?.SetSelectedEvents(LogLevel3.Info, TraceEvents?.IsEmpty ?? false, events);
	}

	internal void EventsDoubleClicked(ITraceEvent[] events)
	{
		// With no events, or an event without a tracepoint or source location, the default
		// FileAndLine is used and its IsValid check skips navigation.
		FileAndLine valueOrDefault = events?.FirstOrDefault()?.Tracepoint?.SourceLocation ?? default(FileAndLine);
		if (valueOrDefault.IsValid)
		{
			_Session?.Host?.GoToLocation(valueOrDefault, Alignment.Near);
		}
	}

	public void ApplyView(ShowTracepointsWindowEventArgs args)
	{
		ITraceEvent iTraceEvent = null;
		// Any RequestedEvent other than First or Last selects nothing.
		if (args.RequestedEvent == RequestedEventIndex.First)
		{
			iTraceEvent = TraceEvents?.Events?.FirstOrDefault();
		}
		else if (args.RequestedEvent == RequestedEventIndex.Last)
		{
			iTraceEvent = TraceEvents?.Events?.LastOrDefault();
		}
		if (iTraceEvent != null)
		{
			SetSelectedEvent(iTraceEvent, args.EventSelectionReason);
		}
	}

	public void UpdateEventList(IIndexedSource iterator)
	{
		if (iterator == null)
		{
			TraceEvents = null;
		}
		else
		{
			TraceEvents = new CachingTraceEventReader(iterator, this);
		}
	}

	IDisposable IDisposableFactory.Create()
	{
		// Captures the selected event's serial number. Disposing the result looks that serial up
		// in whatever reader is current then and reselects it, for example after the list is
		// rebuilt. With no selection the serial is -1 and null is returned.
		int serialNumber = SelectedEvent?.SerialNumber ?? (-1);
		if (serialNumber < 0)
		{
			return null;
		}
		return new ActionDisposable(delegate
		{
			ITraceEvent iTraceEvent = TraceEvents?.Events?.FirstOrDefault((ITraceEvent e) => e.SerialNumber == serialNumber);
			if (iTraceEvent != null)
			{
				SetSelectedEvent(iTraceEvent, LogLevel3.Detail);
			}
		});
	}
}
