/// <summary>
/// Kind of event that stopped the debugged program, as the stop description reports it.
/// </summary>
public enum StopEventKind
{
	/// <summary>A stop a plugin describes itself (e.g. a named break request).</summary>
	Custom,
}
