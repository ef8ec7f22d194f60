/*
 * A disposable debug session: Start, Pause, Resume, Stop and SetSuspended drive it, four events
 * report on it, and queries give its frame, modules, threads, locals and evaluations, with
 * Breakpoints and State exposing its breakpoint and address sides.
 */
using System;
using VisualGDBExtensibility;

public interface IDebugSession2 : IDisposable
{
    DebugState Modules { get; }
    event EventHandler<StopEventArgs> Stopped;
    event EventHandler<TargetStateEventArgs> ModuleLoaded;
    event EventHandler<BreakpointsChangedEventArgs> ThreadChanged;
    event EventHandler<ThreadEventArgs> OutputReceived;
    void Start();
    void Pause();
    void Resume();
    void SetBreakpoint(TaskState2 state, int id);
    void SetSuspended(bool suspended);
    void Stop();
    CodeLocation GetCurrentFrame();
    IDebugModule[] GetModules();
    DebugThreadInfo[] GetThreads();
    /// <summary>
    /// GetFilePath and ToRawPath convert between plain path strings and RawSourceFilePath in
    /// opposite directions.
    /// </summary>
    string GetFilePath(RawSourceFilePath path);
    RawSourceFilePath ToRawPath(string path);
    void LoadSymbols(string path);
    IDebugger GetThread(int id);
    ExpressionEvaluatorBase GetFrameLocals(IStackFrame frame);
    IDebugLocation Evaluate(BreakpointRequest expression);
    IAbstractCodeLocation ResolveLocation(RawSourceLocation location);
    void ExpandPath(ref string path);
    IBreakpointHost Breakpoints { get; }
    IAddressMapper State { get; }
}
