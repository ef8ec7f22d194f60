using System;

/// <summary>
/// Raised when a running test reports a failure while the program is held stopped. The handler
/// may set SuspendTestExecution to keep the program stopped on the failing frame, skipping
/// FramesToSkipInFront frames of the test framework.
/// </summary>
public class TestFailureEventArgs : EventArgs
{
	public readonly CommandScope Context;
	public readonly int FramesToSkipInFront;
	public bool SuspendTestExecution;

	public TestFailureEventArgs(CommandScope context, int framesToSkipInFront)
	{
		Context = context;
		FramesToSkipInFront = framesToSkipInFront;
	}
}
