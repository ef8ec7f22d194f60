/// <summary>
/// Where a debug session stands, as its Modules property reports it: not started yet, running,
/// stopped, the debugger has exited, or the session was terminated.
/// </summary>
public enum DebugState
{
    NotStarted,
    Running,
    Stopped,
    Exited,
    Terminated,
}
