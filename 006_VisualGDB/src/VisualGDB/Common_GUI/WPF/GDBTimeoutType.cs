/*
 * Names the kinds of debugger operation that each get their own timeout.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public enum GDBTimeoutType
	{
		NormalCommand,
		DisassemblyCommand,
		BreakIn,
		SourceFilesCommand,
	}
}
