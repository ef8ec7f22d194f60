using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDBExtensibility;

/// <summary>
/// A function a new tracepoint can be set in: its name, where it starts in the source, the
/// persistent location a tracepoint there gets, and that tracepoint's description for the
/// creation popup.
/// </summary>
public class TracepointSourceInfo
{
	public readonly string Name;
	public readonly FileAndLine SourceLocation;
	public readonly PersistentTracepointLocation Location;
	public readonly ITracepointInfo Tracepoint;

	public TracepointSourceInfo(string name, FileAndLine sourceLocation, ITracepointInfo tracepoint)
	{
		Name = name;
		SourceLocation = sourceLocation;
		Tracepoint = tracepoint;
		Location = tracepoint?.Location ?? default(PersistentTracepointLocation);
	}

	public override string ToString() => Name;
}
