using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

/// <summary>
/// A tracepoint placed on a source line for the editor side bar: the logical tracepoint and the
/// stored physical tracepoint whose source location gives the file and line.
/// </summary>
public class MappedTracepoint
{
	public readonly ITracepointInfo2 Tracepoint;
	public readonly IStoredPhysicalTracepoint Physical;

	public MappedTracepoint(ITracepointInfo2 tracepoint, IStoredPhysicalTracepoint physical)
	{
		Tracepoint = tracepoint;
		Physical = physical;
	}

	public string FilePath => Physical?.SourceLocation.File;

	/// <summary>The 1-based line of the tracepoint.</summary>
	public int LineNumber => Physical?.SourceLocation.Line ?? 0;

	public override string ToString() => $"{Tracepoint?.Label} ({FilePath}:{LineNumber})";
}
