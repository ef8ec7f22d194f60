/*
 * Chooses the debugger binary: default GDB (0), default LLDB (1) or custom (2).
 */
namespace VisualGDB.Common_GUI.WPF
{
	public enum GDBBinaryType
	{
		DefaultGDB = 0,
		DefaultLLDB = 1,
		Custom,
	}
}
