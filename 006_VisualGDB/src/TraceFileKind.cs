/// <summary>
/// The sections of a trace file (and of a trace being recorded).
/// </summary>
public enum TraceFileKind
{
	/// <summary>Format version, event count, tracepoint count and creation time.</summary>
	Header,
	/// <summary>The raw data of all events, one fragment after another.</summary>
	TraceData,
	/// <summary>The event table: one TraceEventRecord per event.</summary>
	Fragments,
	/// <summary>The physical tracepoints (one per start of a tracepoint).</summary>
	StoredTracepoints,
	/// <summary>The logical tracepoints with their settings.</summary>
	Tracepoints,
	/// <summary>Key frames: each logical tracepoint's last serial at every window boundary.</summary>
	Indexes,
	/// <summary>The string table shared by the tracepoint sections.</summary>
	Strings,
	/// <summary>Snapshots of the source files the tracepoints were set in.</summary>
	SourceFiles,
	/// <summary>The search index, the title and the saved view state.</summary>
	ViewState,
}
