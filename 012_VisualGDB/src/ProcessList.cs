/// <summary>
/// Processes offered in the Attach dialog.
/// </summary>
internal static class ProcessList
{
	/// <summary>
	/// A process that can be attached to: its ID, executable, window title, owner and bitness, and
	/// the debugger that handles it.
	/// </summary>
	public class Entry
	{
		private readonly int _Pid;
		private readonly string _ExecutablePath;
		private readonly int _UserId;

		public readonly string Title;
		public readonly bool Is64Bit;
		/// <summary>Attaching needs administrative rights (the process runs as another user).</summary>
		public readonly bool RequiresRoot;
		public readonly string DebuggerName;

		public Entry(int pid, string executablePath, string title, int userId, bool is64Bit, bool requiresRoot, string debuggerName)
		{
			_Pid = pid;
			_ExecutablePath = executablePath;
			Title = title;
			_UserId = userId;
			Is64Bit = is64Bit;
			RequiresRoot = requiresRoot;
			DebuggerName = debuggerName;
		}

		public int GetPid()
		{
			return _Pid;
		}

		public string GetExecutablePath()
		{
			return _ExecutablePath;
		}

		public int GetUserId()
		{
			return _UserId;
		}

		public override string ToString()
		{
			return string.Format("{0} ({1})", Title ?? System.IO.Path.GetFileName(_ExecutablePath ?? ""), _Pid);
		}
	}
}
