namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	/// <summary>
	/// The saved state of the trace data handler: the data views the user opened, the search
	/// indexes built over the events and the table of indexed fields. The handler fills and reads
	/// these; the preferences and trace files only store them.
	/// </summary>
	public class TraceDataViewState
	{
		public string[] DataViews;
		public string[] SearchIndexes;
		public string[] IndexedFieldTable;
	}
}
