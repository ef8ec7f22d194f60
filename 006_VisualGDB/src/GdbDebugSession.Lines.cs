/// <summary>
/// The code addresses of source lines, as the session's debugger finds them.
/// </summary>
partial class GdbDebugSession
{
	/// <summary>
	/// The address range of the code of a source line (1-based); false before the debugger is
	/// connected or when the line has no code.
	/// </summary>
	public bool TryGetLineAddress(string file, int line, out ulong start, out ulong end)
	{
		start = end = 0;
		return gdb != null && gdb.TryGetLineAddress(file, line, out start, out end);
	}
}
