namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	/// <summary>
	/// Names one traced field of one tracepoint (e.g. when it is dragged into a table index): the
	/// tracepoint, the field's path and schema, its size and the view that formats it.
	/// </summary>
	public class TraceFieldReference
	{
		public readonly PersistentTracepointLocation Tracepoint;
		public readonly string TracepointLabel;
		public readonly string QualifiedID;
		public readonly string QualifiedSchemaID;
		public readonly string UserFriendlyPath;
		/// <summary>
		/// Size of each recorded value when it is fixed; null for variable-size data.
		/// </summary>
		public readonly int? FixedDataItemSize;
		public readonly string ViewID;

		public TraceFieldReference(PersistentTracepointLocation tracepoint, string tracepointLabel, string qualifiedID, string qualifiedSchemaID, string userFriendlyPath, int? fixedDataItemSize, string viewID)
		{
			Tracepoint = tracepoint;
			TracepointLabel = tracepointLabel;
			QualifiedID = qualifiedID;
			QualifiedSchemaID = qualifiedSchemaID;
			UserFriendlyPath = userFriendlyPath;
			FixedDataItemSize = fixedDataItemSize;
			ViewID = viewID;
		}

		public override string ToString() => TracepointLabel + ": " + UserFriendlyPath;
	}
}
