using System;

/// <summary>
/// A thread of the debugged program was created or has exited; Kind tells which.
/// </summary>
public class ThreadEventArgs : EventArgs
{
    public readonly ErrorSeverity Kind;
    public readonly int ThreadId;
    public readonly string Name;

    public ThreadEventArgs(ErrorSeverity kind, int threadId, string name)
    {
        Kind = kind;
        ThreadId = threadId;
        Name = name;
    }
}
