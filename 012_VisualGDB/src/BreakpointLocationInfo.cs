using VisualGDBExtensibility;

/// <summary>
/// What is known about a code address: the function, the source line, the module and, for a
/// breakpoint, its binding. An Address of 0 means the location is not resolved yet.
/// </summary>
public struct BreakpointLocationInfo
{
	public ulong Address;
	public SymbolInfo Function;
	public RawSourceLocation SourceLocation;
	public string Module;
	/// <summary>Last line of the statement when it spans several lines.</summary>
	public int? EndLine;
	public BreakpointBinding Breakpoint;
}
