using System.Collections.Generic;
using System.Collections.ObjectModel;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// A list of trace events attached to the event window in place of the session's own events
	/// (e.g. the events matching a recorded value), with its title and a text filter by event
	/// name.
	/// </summary>
	public class EventListModel
	{
		public EventListModel(string text, IEnumerable<ITraceEvent> events)
		{
			Text = text;
			Events = new ObservableCollection<ITraceEvent>(events ?? new ITraceEvent[0]);
			var filter = new FilterableCollection<ITraceEvent, ITraceEvent>((e, f) => f.Matches(e.UserFriendlyName), null);
			filter.UpdateItems(Events);
			FilterController = filter;
		}

		public string Text { get; }
		public ObservableCollection<ITraceEvent> Events { get; }
		public IFilterController FilterController { get; }
	}
}
