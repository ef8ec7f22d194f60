/// <summary>
/// The debug session the IDE host runs, as the language service sees it: the session's windows
/// that follow what the editor shows.
/// </summary>
internal class ActiveDebugSession
{
	/// <summary>The session's windows that follow the editor.</summary>
	public class SessionWindows
	{
		readonly DebuggerToolHost _Host;

		internal SessionWindows(DebuggerToolHost host)
		{
			_Host = host;
		}

		/// <summary>The disassembly window while the debugger is stopped (it shows code only then), else null.</summary>
		public DisassemblyTracker Disassembly => _Host.IsInBreakMode ? new DisassemblyTracker(_Host) : null;
	}

	/// <summary>Keeps the open disassembly window at the code of the line the caret is on.</summary>
	public class DisassemblyTracker
	{
		readonly DebuggerToolHost _Host;

		internal DisassemblyTracker(DebuggerToolHost host)
		{
			_Host = host;
		}

		/// <summary>The caret moved to another line (0-based) of the file.</summary>
		public void OnActiveDocumentLineChanged(string filePath, int line)
		{
			if (!string.IsNullOrEmpty(filePath) && line >= 0)
				_Host.ShowDisassemblyOfLine(filePath, line + 1);
		}
	}

	readonly DebuggerToolHost _Host;

	internal ActiveDebugSession(DebuggerToolHost host)
	{
		_Host = host;
	}

	public SessionWindows Windows => new SessionWindows(_Host);
}
