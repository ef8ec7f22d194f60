/// <summary>
/// The debug commands a project tree node can take for itself (from its context menu): start the
/// node's program under the debugger, or start it without one.
/// </summary>
internal enum DebugCommand
{
	StartDebugging,
	StartWithoutDebugging,
}
