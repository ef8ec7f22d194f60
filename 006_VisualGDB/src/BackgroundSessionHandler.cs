using System.Threading;

/// <summary>
/// Follows a gdb session run in the background (outside the IDE debugger): logs its stops into the
/// session state and lets the launching thread wait until the program exits or gdb ends. Stops are
/// left to the user, who resumes them from the session window.
/// </summary>
internal class BackgroundSessionHandler
{
	readonly ManualResetEvent _Ended = new ManualResetEvent(false);
	GdbSessionAdapter _Session;
	BackgroundSessionState _State;

	/// <summary>Subscribes to the session's stops; the state gets a line for each.</summary>
	public void Attach(GdbSessionAdapter session, BackgroundSessionState state)
	{
		_Session = session;
		_State = state;
		session.Stopped += (s, e) =>
		{
			if (e.Reason is StopReason.ProcessExited)
			{
				_State?.AppendLog("The program has exited.");
				_Ended.Set();
			}
			else
				_State?.AppendLog("The program has stopped.");
		};
		_State?.AppendLog("Session started.");
	}

	/// <summary>Waits until the program exits, or gdb exits or is terminated (checked every second).</summary>
	public void WaitForEnd()
	{
		while (!_Ended.WaitOne(1000))
		{
			var state = _Session?.Modules;
			if (state == null || state == DebugState.Exited || state == DebugState.Terminated)
			{
				_State?.AppendLog("GDB has ended.");
				break;
			}
		}
	}
}
