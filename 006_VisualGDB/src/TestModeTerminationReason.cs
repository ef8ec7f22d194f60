/// <summary>
/// Why the stream of test reports of a run stops or is interrupted.
/// </summary>
public enum TestModeTerminationReason
{
	/// <summary>The debugged program has exited.</summary>
	TargetExited,
	/// <summary>The program stopped at a test hook (a failure or a selection breakpoint).</summary>
	HookReached,
	/// <summary>The reader of the report pipe has reached its end.</summary>
	ReaderFinished,
}
