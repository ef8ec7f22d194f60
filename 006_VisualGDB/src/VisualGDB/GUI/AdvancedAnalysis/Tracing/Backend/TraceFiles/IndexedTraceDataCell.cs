namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	/// <summary>
	/// One cell of an indexed trace data table: a recorded value and the view that formats it.
	/// </summary>
	public struct IndexedTraceDataCell
	{
		public readonly ITracedDataValueView View;
		public readonly TraceData Data;

		public IndexedTraceDataCell(ITracedDataValueView view, TraceData data)
		{
			View = view;
			Data = data;
		}

		public override string ToString() => View == null || !Data.IsChecked ? "" : View.FormatValue(Data);
	}
}
