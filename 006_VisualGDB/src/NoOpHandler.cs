/// <summary>
/// The check made after an expression has been evaluated, in debug builds only: the debugger
/// session that evaluated it is still there. Release builds leave the call out.
/// </summary>
internal static class NoOpHandler
{
	[System.Diagnostics.Conditional("DEBUG")]
	public static void Handle(DebuggerSession debugger)
	{
		System.Diagnostics.Debug.Assert(debugger != null, "An expression was evaluated without a debugger session");
	}
}
