using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// A debugger console window: the lines exchanged with the debugger are appended from the
	/// worker thread that reads them, with the raw line and its parsed text.
	/// </summary>
	public interface ConsoleView
	{
		void AppendLineFromWorkerThread(TokenKind type, ToggleState direction, string rawLine, string parsedLine, bool isInternalCommand, DateTime timestamp);
	}
}
