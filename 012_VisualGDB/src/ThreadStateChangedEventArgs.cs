using System;

/// <summary>
/// A thread of the debugged program was created, stopped or exited. ThreadIDName is the name of
/// the debugger client that owns it, or null.
/// </summary>
public class ThreadStateChangedEventArgs : EventArgs
{
	public readonly ThreadChangeType ChangeType;
	public readonly int ThreadID;
	public readonly string ThreadIDName;

	public ThreadStateChangedEventArgs(ThreadChangeType changeType, int threadID, string threadIDName)
	{
		ChangeType = changeType;
		ThreadID = threadID;
		ThreadIDName = threadIDName;
	}
}
