/// <summary>
/// Named watch source with keys; it evaluates against a debug session, returning a hook result and
/// an out flag, and holds a breakpoint snapshot.
/// </summary>
internal interface IWatchSource
{
    string Name
    {
        get;
    }

    string[] Keys
    {
        get;
    }

    ModuleHookResult Evaluate(IDebugSession session, out bool flag);

    DebuggerSession.BreakpointManager.Breakpoint2 Snapshot
    {
        get;
        set;
    }
}
