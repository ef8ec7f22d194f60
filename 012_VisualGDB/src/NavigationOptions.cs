using System;
using VisualGDB;

/// <summary>
/// A running debug session as the IDE side sees it: its state object (GetState); the project
/// settings a launch uses are DebugSession.GetProjectSettings. l2 is the exception a session
/// throws when its start was cancelled; callers let it through instead of reporting it.
/// </summary>
public abstract class NavigationOptions
{
	public abstract object GetState();

	public class l2 : OperationCanceledException
	{
		public l2()
			: base("The debug session start was cancelled")
		{
		}

		public l2(string message)
			: base(message)
		{
		}
	}
}
