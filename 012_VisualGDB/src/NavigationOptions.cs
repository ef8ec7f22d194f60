using System;
using VisualGDB;

/// <summary>
/// A running debug session as the IDE side sees it: its state object (GetState); the project
/// settings a launch uses are DebugSession.GetProjectSettings. SessionStartCancelledException is the exception a session
/// throws when its start was cancelled; callers let it through instead of reporting it.
/// </summary>
public abstract class NavigationOptions
{
	public abstract object GetState();

	public class SessionStartCancelledException : OperationCanceledException
	{
		public SessionStartCancelledException()
			: base("The debug session start was cancelled")
		{
		}

		public SessionStartCancelledException(string message)
			: base(message)
		{
		}
	}
}
