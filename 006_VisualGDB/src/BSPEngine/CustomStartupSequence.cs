namespace BSPEngine
{
	/// <summary>
	/// The gdb commands a debug method runs to program and start the target, step by step; a step
	/// may check its result and fail (or ask to run the whole sequence again).
	/// </summary>
	public class CustomStartupSequence
	{
		public CustomStartupStep[] Steps;
		/// <summary>
		/// Where a hardware breakpoint is set once the sequence is done; null sets none.
		/// </summary>
		public string InitialHardBreakpointExpression;
	}

	public class CustomStartupStep
	{
		public string[] Commands;
		/// <summary>
		/// Evaluated by gdb after the commands; an expression starting with "@" is instead a regex
		/// over the stub output whose first group is the result. The result is the RESULT variable
		/// of ResultCheckCondition.
		/// </summary>
		public string ResultCheckExpression;
		public Condition ResultCheckCondition;
		public bool CheckResult;
		public string ErrorMessage;
		public bool CanRetry;
		public int ProgressWeight = 1;
	}
}
