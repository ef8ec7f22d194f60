using System;

/// <summary>
/// A thread of the debugged program was created or has exited; Kind tells which.
/// </summary>
public class ThreadEventArgs : EventArgs
{
    public readonly ThreadEventKind Kind;
    public readonly int ThreadId;
    public readonly string Name;

    public ThreadEventArgs(ThreadEventKind kind, int threadId, string name)
    {
        Kind = kind;
        ThreadId = threadId;
        Name = name;
    }
}
