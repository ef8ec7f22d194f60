/*
 * Declares a minimal debugger session contract. Callers send raw commands or evaluate expressions,
 * drive execution with resume and step calls that take a StepKind and a timeout, and can intercept
 * the first stopped event through a returned awaiter object. Progress for longer operations goes
 * through a scoped reporter built from a caption and stage names.
 */
using GDBController;
using MeldeTia;

namespace BSPEngine
{
	public enum StepKind
	{
		StepInstruction,
		ResumeUnconditionally,
		StepInto,
		StepOver,
		StepOut,
		StepIntoInstruction,
		StepOverInstruction,
	}

	public interface ISimpleGDBSession
	{
		/// <summary>
		/// expandSystemVariables defaults to true, so a caller has to pass false to opt out of
		/// expansion for a command.
		/// </summary>
		SimpleGDBCommandResult RunGDBCommand(string command, bool expandSystemVariables = true);
		void RequestInitialBreakpoint(string initialHardBreakpointExpression);
		void SendInformationalOutput(string line);
		string EvaluateExpression(string expression);
		ILoadProgressReporter CreateScopedProgressReporter(string caption, string[] stages);
		void ResumeAndWaitForStop(int timeout);
		void StepAndWaitForStop(StepKind kind, int timeout);
		void EnableAsyncMode(GDBAsyncMode async, bool nonstop, bool useInterruptToBreak);
		void ConnectToExtendedRemote(string host, int port, bool expectTargetToRun);
		IHiddenStopAwaiter InterceptFirstStoppedEvent();
	}
}
