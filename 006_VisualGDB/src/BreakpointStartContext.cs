/// <summary>
/// Where the call stack shown after a test failure starts: the frame the runner stopped on and
/// how many frames of the test framework in front of it to skip, so that the user lands on the
/// failing test's own code. The default value means "no adjustment".
/// </summary>
internal struct BreakpointStartContext
{
	/// <summary>The number of framework frames to skip from the top of the stack.</summary>
	public int SkipInFront;

	/// <summary>The frame of the stopped execution context the skip counts from.</summary>
	public object InitialPrompt;

	/// <summary>True when frames are to be skipped, i.e. the value is not the default one.</summary>
	public bool IsSet => SkipInFront > 0;
}
