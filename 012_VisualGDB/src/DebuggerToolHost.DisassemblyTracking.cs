/// <summary>
/// Keeps the disassembly window at the code of the source line the editor's caret is on.
/// </summary>
partial class DebuggerToolHost
{
	// The IDE's disassembly window kind (the same one DisassemblyWindowOpener looks for).
	const string DisassemblyWindowKind = "{CF577B8C-4134-11D2-83E5-00C04F9902C1}";

	bool IsDisassemblyWindowVisible()
	{
		foreach (EnvDTE.Window window in DTEHost.HostDte.Windows)
		{
			if (window.ObjectKind == DisassemblyWindowKind && window.Visible)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Moves the open disassembly window to the code of the line (1-based) while the debugger is
	/// stopped. Nothing happens when the window is closed (it is not opened for this) or the line
	/// has no code.
	/// </summary>
	internal void ShowDisassemblyOfLine(string filePath, int line)
	{
		if (!IsInBreakMode || !IsDisassemblyWindowVisible())
			return;
		var session = Session?.Session;
		if (session == null || !session.TryGetLineAddress(filePath, line, out ulong start, out ulong end))
			return;
		if (GetToolWindow(AuxiliaryWindowType.Disassembly) is DisassemblyWindowOpener window)
			window.NavigateToAddress(start);
	}
}
