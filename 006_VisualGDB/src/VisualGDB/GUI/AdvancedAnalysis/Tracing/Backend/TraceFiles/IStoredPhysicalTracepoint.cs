/*
 * Stored tracepoint record with its logical tracepoint, schema, source location, original file
 * bytes, event count and size of data collected.
 */
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	public interface IStoredPhysicalTracepoint
	{
		ITracepointInfo2 LogicalTracepoint { get; }
		TraceItemNode[] Schema { get; }
		FileAndLine SourceLocation { get; }
		byte[] OriginalFileContents { get; }
		int EventCount { get; }
		long DataCollected { get; }
	}
}
