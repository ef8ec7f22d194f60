/// <summary>
/// Which debugger program a launch command line is prepared for.
/// </summary>
public enum DebugTool
{
	GDB,
	GDBServer,
}
