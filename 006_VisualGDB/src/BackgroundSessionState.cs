using System;
using System.Collections.Generic;

/// <summary>
/// What a debug session run in the background has done so far: the handler following it and the
/// lines it logged (shown by the failure window when the session fails).
/// </summary>
internal class BackgroundSessionState
{
	/// <summary>The handler following the session; null before the session runs.</summary>
	public BackgroundSessionHandler Handler;

	readonly List<string> _Log = new List<string>();

	/// <summary>Adds one line, stamped with the time, to the session's log.</summary>
	public void AppendLog(string line)
	{
		lock (_Log)
			_Log.Add(DateTime.Now.ToString("HH:mm:ss") + " " + line);
	}

	/// <summary>The session's log, one line per entry.</summary>
	public string LogText
	{
		get
		{
			lock (_Log)
				return string.Join(Environment.NewLine, _Log);
		}
	}

	/// <summary>The session's log lines so far, oldest first.</summary>
	public string[] GetLogLines()
	{
		lock (_Log)
			return _Log.ToArray();
	}
}
