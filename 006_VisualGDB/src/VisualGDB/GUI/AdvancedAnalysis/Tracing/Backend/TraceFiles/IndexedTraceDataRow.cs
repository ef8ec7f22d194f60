using System.Linq;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	/// <summary>
	/// One row of an indexed trace data table: the event and the values of the index fields.
	/// </summary>
	public struct IndexedTraceDataRow
	{
		public readonly ITraceEvent Event;
		public readonly IndexedTraceDataCell[] Cells;

		public IndexedTraceDataRow(ITraceEvent traceEvent, IndexedTraceDataCell[] cells)
		{
			Event = traceEvent;
			Cells = cells;
		}

		/// <summary>
		/// The cell texts as one CSV line; each cell is quoted and inner quotes are doubled.
		/// </summary>
		public string ToCSVLine()
		{
			return string.Join(",", (Cells ?? new IndexedTraceDataCell[0]).Select(c => "\"" + c.ToString().Replace("\"", "\"\"") + "\""));
		}
	}
}
