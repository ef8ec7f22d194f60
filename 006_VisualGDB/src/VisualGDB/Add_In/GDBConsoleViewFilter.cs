/*
 * Four levels of console content, from user commands only up to raw GDB output.
 */
using GalleRio.GUI;

namespace VisualGDB.Add_In
{
	public enum GDBConsoleViewFilter
	{
		UserCommandsOnly, UserCommandsAndErrors, AllCommands, RawGDBOutput,
	}
}
