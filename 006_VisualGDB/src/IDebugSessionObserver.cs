/// <summary>
/// Told by the session adapter when a debug session has attached to its GDB, before GDB has
/// printed anything, so that the host can hook its own windows to the session.
/// </summary>
public interface IDebugSessionObserver
{
    void OnSessionStarted(DebugSession session, DebuggerSession gdb);
}
