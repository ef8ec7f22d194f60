/// <summary>
/// State of the debug session behind the engine.
/// </summary>
public enum SessionStatus
{
	/// <summary>No debugger is running.</summary>
	Inactive,
	/// <summary>The debugger is starting up and the target is not yet under control.</summary>
	Starting,
	/// <summary>The target is running.</summary>
	Running,
	/// <summary>The target is stopped (breakpoint, step, break request).</summary>
	Stopped,
	/// <summary>The target process has exited; the debugger may still be alive.</summary>
	Exited,
	/// <summary>The session was ended by the user or the engine.</summary>
	Terminated,
	/// <summary>The debugger itself exited unexpectedly.</summary>
	Crashed,
}
