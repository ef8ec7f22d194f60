partial class ProjectContext4 : ProjectInfo2, ConsoleInterrupts.IInterruptTarget
{
	/// <summary>
	/// The last warning about how the debugged process took a console interrupt. It comes some
	/// seconds after the signal, so a waiting break-in reads it again while it waits.
	/// </summary>
	public class InterruptWarning
	{
		public volatile string Message;
	}

	public readonly InterruptWarning BreakInWarning = new InterruptWarning();

	/// <summary>
	/// A later warning replaces an earlier one.
	/// </summary>
	public void ReportWarning(ConsoleInterrupts.InterruptSignal signal, string message)
	{
		BreakInWarning.Message = message;
	}
}
