/*
 * Debugger view of one thread: stack frames, register reads through a ref value, breakpoints set
 * by address, and evaluation.
 */
using VisualGDBExtensibility;

public interface IDebugger
{
    int ThreadId { get; }
    IStackFrame[] GetStackFrames(FrameQueryFlags request);
    void ReadRegister(int index, ref uint value);
    void SetBreakpoint(ulong address, IAbstractCodeLocation location);
    LocalizedText Evaluate(FramePropertyFlags request);
}
