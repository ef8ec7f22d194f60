using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;

/// <summary>
/// The events of a trace shown in the event list: read forward from an event source and kept, so
/// that the list only grows with the events recorded since the last update (UpdateCollection).
/// A text filter narrows the shown events (Events) without reading the trace again; while the
/// shown list is rebuilt, the owner keeps its selected event (through the selection saver).
/// </summary>
public class CachingTraceEventReader
{
	readonly IIndexedSource _Source;
	readonly IDisposableFactory _SelectionSaver;
	readonly List<ITraceEvent> _AllEvents = new List<ITraceEvent>();
	readonly object _Lock = new object();
	readonly EventFilter _Filter;

	public CachingTraceEventReader(IIndexedSource source, IDisposableFactory selectionSaver)
	{
		_Source = source ?? throw new ArgumentNullException(nameof(source));
		_SelectionSaver = selectionSaver;
		_Filter = new EventFilter(this);
		UpdateCollection();
	}

	/// <summary>The events shown: every event read so far that passes the filter.</summary>
	public ObservableCollection<ITraceEvent> Events { get; } = new ObservableCollection<ITraceEvent>();

	/// <summary>The text filter of the event list.</summary>
	public IFilterController FilterController => _Filter;

	/// <summary>Whether the trace has no events at all (whatever the filter).</summary>
	public bool IsEmpty
	{
		get
		{
			lock (_Lock)
				return _AllEvents.Count == 0;
		}
	}

	/// <summary>
	/// Reads the events recorded since the last call and adds those that pass the filter to
	/// Events. Returns whether any event was read.
	/// </summary>
	public bool UpdateCollection()
	{
		var added = new List<ITraceEvent>();
		lock (_Lock)
		{
			for (var e = _Source.FindEvent(ToggleState2.Off); e != null; e = _Source.FindEvent(ToggleState2.Off))
			{
				_AllEvents.Add(e);
				added.Add(e);
			}
		}

		foreach (var e in added)
			if (_Filter.Matches(e))
				Events.Add(e);
		return added.Count > 0;
	}

	/// <summary>
	/// Takes over what the user set on the reader this one replaces (its filter text).
	/// </summary>
	public void ImportState(CachingTraceEventReader previous)
	{
		if (previous == null || previous == this)
			return;
		_Filter.TextFilter = previous._Filter.TextFilter;
	}

	/// <summary>
	/// Shows the events read so far that pass the filter again, keeping the owner's selection.
	/// </summary>
	void RebuildShownEvents()
	{
		ITraceEvent[] events;
		lock (_Lock)
			events = _AllEvents.ToArray();

		using (_SelectionSaver?.Create())
		{
			Events.Clear();
			foreach (var e in events)
				if (_Filter.Matches(e))
					Events.Add(e);
		}
	}

	/// <summary>
	/// The text an event is matched against: its name, its serial number and where its
	/// tracepoint is.
	/// </summary>
	static string GetSearchableText(ITraceEvent e)
	{
		var location = e.Tracepoint?.SourceLocation ?? default(VisualGDBExtensibility.FileAndLine);
		string where = location.File != null ? System.IO.Path.GetFileName(location.File) + ":" + location.Line : null;
		return string.Join(" ", new[] { e.UserFriendlyName, "#" + e.SerialNumber, where }.Where(s => !string.IsNullOrEmpty(s)));
	}

	class EventFilter : FilterControllerBase
	{
		readonly CachingTraceEventReader _Reader;

		public EventFilter(CachingTraceEventReader reader)
		{
			_Reader = reader;
		}

		public bool Matches(ITraceEvent e) => _ParsedFilter == null || _ParsedFilter.Matches(GetSearchableText(e));

		protected override void ApplyFilter()
		{
			base.ApplyFilter();
			_Reader.RebuildShownEvents();
		}
	}
}
