/*
 * Runs embedded integration tests against a live GDB session and streams their results as report
 * packets. CreateReportStream starts a worker thread and returns the ReportWriter at once. The
 * worker waits for the first stop through StopWaiter, then for each selected test posts a start
 * packet, hands the test's steps to a TestStepExecutor and posts an end packet. StopWaiter is the
 * meeting point between debugger and worker: the session delivers stop records into it, and the
 * executor blocks on it after every resume. Step failures become failure packets, and the run goes
 * on to the next test unless failProcessIfTestFails is set.
 */
using Dravidor;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
using GDBController;
using VisualGDBExpressions;
using VisualGDB.TestEngine.TestReportingProtocolReader;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB;
using System.Diagnostics;
using System.IO;
using EmbeddedIntegrationTest = VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet.EmbeddedIntegrationTest;

/// <summary>
/// The base receives the session, Watchdog and the test list, and supplies m_Context, m_tests,
/// abortEvent and IsTestSelected used below.
/// </summary>
internal class EmbeddedTestRunner : TestRunnerBase
{
	const int Watchdog = 1800000;

	/// <summary>
	/// Busy indicator handle taken in the constructor and released in Dispose; null when there is
	/// no default context or busy indicator.
	/// </summary>
	readonly IDisposable fibex;
	/// <summary>
	/// When set, a failing step ends the whole run instead of moving on to the next test.
	/// </summary>
	readonly bool failProcessIfTestFails;
	/// <summary>
	/// Report stream returned by CreateReportStream; the worker thread posts every packet into it.
	/// </summary>
	readonly ReportWriter reader = new ReportWriter();
	/// <summary>
	/// Shared by every TestStepExecutor to look up code tags by file and tag name.
	/// </summary>
	readonly CommandLog2.TagDatabase tagManager = new CommandLog2.TagDatabase();

	Thread mThread;

	VisualGDBTestSet.Test currentTest;
	/// <summary>
	/// The setter raises TestChanged on the worker thread, including the final reset to null when
	/// the run ends.
	/// </summary>
	public VisualGDBTestSet.Test CurrentTest {
		get { return currentTest; }
		set {
			currentTest = value;
			TestChanged?.Invoke();
		}
	}

	public event Action TestChanged;
	/// <summary>
	/// Raised with the test and the step exception before the failure is recorded or reported.
	/// </summary>
	public event Action<VisualGDBTestSet.Test, Exception> TestFailed;

	public EmbeddedTestRunner(ProjectContext4 session, IEnumerable<TestCaseInfo> testsToRun, bool failProcessIfTestFails) 
		: base(session, Watchdog, testsToRun)
	{
		fibex = HostHelpers.DefaultContext?.BusyIndicator?.Begin();
		this.failProcessIfTestFails = failProcessIfTestFails;
	}

	public override IBasicStream CreateReportStream()
	{
		var gdbSession = m_Context.DebugSubsystem.Current;
		if(gdbSession == null)
			throw new Exception("Missing GDB session object");
		// Some ESP-IDF setups need the thread list fetched before tests begin; this happens here,
		// before the worker thread exists.
		if ((m_Context.DebugSubsystem as EspIdfDebugSettings)?.RequiresThreadListAtStart() ?? false)
			gdbSession.GetThreads();
		// StopWaiter registers itself as a stop listener in its constructor, so it is already
		// listening when the worker starts waiting.
		var proxy = new StopWaiter(gdbSession, abortEvent, (m_Context.DebugSubsystem as EspIdfDebugSettings)?.Witness);
		mThread = new Thread(() => Execute(proxy));
		mThread.Start();
		// Tests run on their own thread so CreateReportStream can return the report stream straight
		// away; the stream is filled as the tests run.
		return reader;
	}

	private void Execute(StopWaiter session)
	{
		try {
			using (session) {
				// Only selected tests that have a definition are run; the rest produce no packets.
				var tests = m_tests.Where(IsTestSelected).Where(t => t.TestDefinition != null).ToArray();
				bool first = true;
				// The target must be halted before the first step runs; an abort here throws
				// OperationCanceledException into the outer catch.
				session.WaitForStop();
				foreach(var test in tests)
				{
					reader.Post(new TestStartingPacket { TestName = test.UniqueName });
					// The first test runs from wherever the target stopped; later tests need the
					// application brought back to its start point, which only ESP-IDF settings
					// support, so any other type ends the run.
					if (first)
						first = false;
					else
					{
						if (m_Context.DebugSubsystem is EspIdfDebugSettings settings)
							settings.BringToStartPoint(false);
						else
							throw new Exception("Don't know how to reset this application type after running one test");
					}
					CurrentTest = test.TestDefinition;

					var integrationTest = test.TestDefinition as EmbeddedIntegrationTest;
					if (integrationTest != null)
					{
						try
						{
							// Disposing the executor deletes the breakpoints its steps created, so
							// the next test does not inherit them.
							using (var logicSession = new TestStepExecutor(m_Context, session, integrationTest, test.Category, tagManager))
								logicSession.Execute(reader);
						}
						catch (TestStepException ex)
						{
							TestFailed?.Invoke(integrationTest, ex);
							// Recorded so that, when the StopWaiter is disposed, its held stop is
							// reported as a signal carrying this message.
							session.SetFailure(ex);
							// Rethrowing reaches the outer catch, which reports the failure, posts
							// an end packet and runs no further tests; the shutdown after the loop
							// is then skipped.
							if(failProcessIfTestFails)
								throw;
                    		// Otherwise the failure is reported and the loop goes on, still
                    		// posting this test's end packet.
                    		ReportFailure(m_Context.DebugSubsystem.Current, default(GdbSession.ThreadContext), ex.Message, 0, true);
						}
					}
                	else
						throw new Exception("Invalid test type: " + test.TestDefinition.GetType());
					reader.Post(new TestEndedPacket());
				}
			}
        	// Reached only when no exception escaped the loop, and after the StopWaiter has been
        	// disposed.
        	m_Context.DebugSubsystem.Current.Shutdown();
		} 
		catch (Exception ex)
		{
			Logger.Logger7.LogException(ex, "failed to run virtual tests");
        	// The end packet that follows closes a test the exception left open in the stream.
        	ReportFailure(m_Context.DebugSubsystem.Current, default(GdbSession.ThreadContext), ex.Message, 0, true);
			reader.Post(new TestEndedPacket());
		} finally {
			// Runs on every path, after the last packet has been posted.
			reader.VerifyTestExecutionEnd();
			try
			{
				// TestChanged handlers run inside this setter; any exception they throw is
				// swallowed so the finally block completes.
				CurrentTest = null;
			}
			catch
			{ }
		}

	}

	public override void Dispose()
	{
		base.Dispose();
		reader?.Dispose();
		fibex?.Dispose();
	}

	public override void OnSessionClosed()
	{
	}

	public override void ReportFailure(DebuggerSession gdbSession, GdbSession.ThreadContext result, string reason, int exitCode, bool terminateDebugging)
	{
		TestFailedPacket packet = CreateTestFailedPacket(gdbSession, result, reason, exitCode);
		// CreateTestFailedPacket may give no packet. In that case a bare summary with the reason is
		// posted so the failure is never lost.
		if (packet == null)
		{
			packet = new TestFailedPacket(new TestFailedPacket.TestObject[] { new TestFailedPacket.TestObject.ErrorSummary(reason) });
		}
		reader.Post(packet);
	}

	/// <summary>
	/// The session calls Deliver with each stop record, and the worker blocks in WaitForStop until
	/// one arrives or the run is aborted.
	/// </summary>
	class StopWaiter : IDisposable, IFilterMatcher
	{
		public readonly DebuggerSession Session;
		/// <summary>
		/// Latest delivered stop; cleared when the session raises CommandIntercepted.
		/// </summary>
		StopRecord PendingStop;
		/// <summary>
		/// Manual-reset, so after a stop it stays signalled until OnApplicationStopped resets it; a
		/// WaitForStop without that reset in between returns the same stop again.
		/// </summary>
		public ManualResetEvent stopSignal = new ManualResetEvent(false);
		readonly EventWaitHandle abortedEvent;
        readonly IStopObserver witness;
        Exception OutstandingException;

		public StopWaiter(DebuggerSession gdbSession, EventWaitHandle abortedEvent, IStopObserver witness)
		{
			this.Session = gdbSession;
			Session.AddStopListener(this);
			((GdbSession)Session).CommandIntercepted += OnApplicationStopped;
			this.abortedEvent = abortedEvent;
			this.witness = witness;
		}

		/// <summary>
		/// Clears the held stop and the signal so the next WaitForStop blocks until a fresh stop is
		/// delivered.
		/// </summary>
		private void OnApplicationStopped(GdbSession obj, bool aug)
		{
			stopSignal.Reset();
			PendingStop = null;
		}

		/// <summary>
		/// Detaches from the session and passes on any stop it held, so the session still sees the
		/// last stop; after SetFailure that stop is rewritten as a received signal carrying the
		/// failure message.
		/// </summary>
		public void Dispose()
		{
			Session.RemoveStopListener(this);
			var stop = PendingStop;
			if (stop != null)
			{
				if (OutstandingException != null)
				{
					stop.Category = KnownStopReason.SignalReceived;
					stop.Description = "Embedded integration test failed\r\n" + OutstandingException.Message;
				}
				Session.ReportStop(stop);
			}
		}

		/// <summary>
		/// Stores the record and wakes the waiting worker; always returns true.
		/// </summary>
		public bool Deliver(StopRecord record)
		{
			PendingStop = record;
			stopSignal.Set();
			return true;
		}

		public StopRecord WaitForStop()
		{
			// Index 0 is the stop signal and 1 the abort event, following the array order.
			int i = WaitHandle.WaitAny(new WaitHandle[] { stopSignal, abortedEvent });
			if (i == 1)
				throw new OperationCanceledException();

			// The stop observer, if any, is told about the break before the record is returned.
			witness?.EnterBreakMode(Session, PendingStop);
			return PendingStop;
		}

		public void SetFailure(Exception ex)
		{
			OutstandingException = ex;
		}
	}

	/// <summary>
	/// Carries the failing step; it escapes TestStepExecutor.Execute, and the runner reports its
	/// message.
	/// </summary>
	class TestStepException : Exception
	{
		public EmbeddedIntegrationTest.TestStep Step;

		public TestStepException(EmbeddedIntegrationTest.TestStep step, string message) : base(message)
		{
			this.Step = step;
		}
	}

	/// <summary>
	/// Runs one test's steps in order against the session and owns the breakpoints those steps
	/// create.
	/// </summary>
	class TestStepExecutor : IDisposable
	{
		readonly ProjectContext4 Session;
		StopWaiter Proxy;
		readonly EmbeddedIntegrationTest Test;
		public readonly CommandLog2.TagDatabase tags;
		/// <summary>
		/// Maps the test's own breakpoint numbers to debugger breakpoints; each number is also
		/// stored in the breakpoint's UserData so ProcessStop can map a stop back to it.
		/// </summary>
		Dictionary<int, DebuggerSession.BreakpointManager.Breakpoint2> AllocatedBreakpoints = new Dictionary<int, DebuggerSession.BreakpointManager.Breakpoint2>();

		/// <summary>
		/// Simulated time at the latest stop and at the stop before it, shifted by ProcessStop.
		/// </summary>
		ulong? previousTimeStamp;
		ulong? beforePreviousTimeStamp;
		readonly string SolutionDirectory;

		public TestStepExecutor(ProjectContext4 session, StopWaiter proxy, EmbeddedIntegrationTest test, string solutionFilePath, CommandLog2.TagDatabase tagManager)
		{
			this.Session = session;
			this.Proxy = proxy;
			this.Test = test;
			// Relative tag paths in TryFindTestPoint are resolved against the directory part of
			// this path.
			this.SolutionDirectory = Path.GetDirectoryName(solutionFilePath);
			this.tags = tagManager;
		}

        /// <summary>
        /// Read anew on each access; null unless the debug subsystem is ESP-IDF settings with an
        /// observer.
        /// </summary>
        private IStopObserver Witness => (Session?.DebugSubsystem as EspIdfDebugSettings)?.Witness;

        public void Execute(ReportWriter reader)
		{
			// Labels live only for this call, so they cannot be referenced across tests; reusing a
			// label number overwrites the earlier label.
			var timeLabels = new Dictionary<int, EmbeddedIntegrationTest.TestStep.CreateTimeLabel>();
			foreach (var step in Test.Steps.EnsureNotNull())
			{
				// Any exception marks the step failed and propagates, so the test's remaining
				// steps are not run.
				try
				{
					step.Status = TrackableTaskStatus.Running;
					if (step is EmbeddedIntegrationTest.TestStep.CreateBreakpoint createBreakpoint)
					{
						if (AllocatedBreakpoints.ContainsKey(createBreakpoint.BreakpointNumber))
							throw new TestStepException(step, string.Format("Breakpoint #{0} already exists", createBreakpoint.BreakpointNumber));
						var bp = CreateBreakpoint(createBreakpoint);
						bp.UserData = createBreakpoint.BreakpointNumber;
						AllocatedBreakpoints[createBreakpoint.BreakpointNumber] = bp;
					}
					else if (step is EmbeddedIntegrationTest.TestStep.ResumeExecution resume)
					{
						ResumeExecution(resume);
						// Blocks until the target stops again or the run is aborted, then checks
						// that stop against the step's expectation.
						ProcessStop(resume, Proxy.WaitForStop());
					}
					else if (step is EmbeddedIntegrationTest.TestStep.ModifyBreakpoint modify)
					{
						var bp = AllocatedBreakpoints.GetOrDefault(modify.BreakpointNumber);
						if (bp == null)
							throw new TestStepException(step, string.Format("Missing breakpoint #{0}", modify.BreakpointNumber));
						// Actions other than these three leave the breakpoint unchanged.
						switch (modify.Action)
						{
							case BreakpointAction.Delete:
								Proxy.Session.Options.DeleteBreakpoint(bp);
								break;
							case BreakpointAction.Enable:
								Proxy.Session.Options.SetBreakpointEnabled(bp, true, null);
								break;
							case BreakpointAction.Disable:
								Proxy.Session.Options.SetBreakpointEnabled(bp, false, null);
								break;
						}
					}
					else if (step is EmbeddedIntegrationTest.TestStep.RunGDBCommand command)
					{
						var response = Proxy.Session.ExecuteUserCommand(command.Command);
						// With no regex any response passes; with one, at least one output line
						// must contain a match, since IsMatch does not need the whole line to
						// match.
						if (command.OptionalReplyRegex != null)
						{
							var regex = new Regex(command.OptionalReplyRegex);
							if (response?.OutputLines == null)
								throw new TestStepException(step, "Unexpected empty output to " + command.Command);
							if (response.OutputLines.FirstOrDefault(line => regex.IsMatch(line)) == null)
								throw new TestStepException(step, "None of the output lines of '" + command.Command + "' match '" + command.OptionalReplyRegex + "'");
						}
					}
					else if (step is EmbeddedIntegrationTest.TestStep.SetNextStatement nextStatement)
					{
						var tag = TryFindTestPoint(nextStatement, nextStatement.RelativeFilePath, nextStatement.TagName);
						ulong start, end;
						// The tag path is already the debugger-side path; the start of the line's
						// address range is what WriteValueAt receives.
						if (!Proxy.Session.TryGetLineAddress(tag.FilePath, tag.Line, out start, out end))
							throw new TestStepException(step, string.Format("Could not get address of line {0} in {1}", tag.Line, tag.FilePath));
						if (!Proxy.Session.WriteValueAt(start))
							throw new TestStepException(step, string.Format("Failed to set next staetment to 0x{0:x}", start));
					}
					else if (step is EmbeddedIntegrationTest.TestStep.SetExpressionValue setValue)
					{
						string error;
						// The expression is first evaluated to a variable and then assigned, so
						// each failure gets its own message.
						var variable = Proxy.Session.RunCommandWithCode(setValue.Expression, -1, -1, out error, null);
						if (variable == null)
							throw new TestStepException(step, "Failed to evaluate '" + setValue.Expression + "': " + error);
						if (!Proxy.Session.TryAssign(variable, setValue.Value, out error))
							throw new TestStepException(step, "Failed to set '" + setValue.Expression + "' to " + setValue.Value + ": " + error);
					}
					else if(step is EmbeddedIntegrationTest.TestStep.CheckCondition condition)
					{
						string value = Proxy.Session.EvaluateExpression(condition.Condition, -1, -1, false);
						if (value == null)
							throw new TestStepException(step, "Failed to evaluate '" + condition.Condition + "'");
						// Case-insensitive 'false' fails and 'true' passes; anything else must
						// parse as a non-zero integer, so '5' passes, '0' fails and a non-numeric
						// value fails.
						if (value.ToLower() == "false")
							throw new TestStepException(step, "'" + condition.Condition + "' evaluated to 'false'");
						if (value.ToLower() != "true")
						{
							// Parsing uses a 4-byte integer width.
							var integral = ExpressionEvaluator.ParseFromGDBValue(value, null, 4) as ExpressionValue.Integral;
							if (integral == null)
								throw new TestStepException(step, "'" + condition.Condition + "' evaluated to '" + value + "' that cannot be converted to an integer");
							if (integral.Value == 0)
								throw new TestStepException(step, "'" + condition.Condition + "' evaluated to 0");
						}
					}
					else if(step is EmbeddedIntegrationTest.TestStep.VerifyLocation location)
					{
						if (location.CallStackFunctions == null)
							throw new TestStepException(step, "VerifyLocation action does not contain any frames");
						// Only as many frames as expected are requested; frame i is compared with
						// CallStackFunctions[i] by exact string equality, and an empty list checks
						// nothing.
						MiSession.StackFrame2[] frames = Proxy.Session.GetThreadFrames(-1, false, false, location.CallStackFunctions.Length, 0);
						if (frames.Length < location.CallStackFunctions.Length)
							throw new TestStepException(step, string.Format("Could only obtain {0} out of {1} frames", frames.Length, location.CallStackFunctions.Length));
						for (int i = 0; i < location.CallStackFunctions.Length; i++)
						{
							if (location.CallStackFunctions[i] != frames[i].Function)
								throw new TestStepException(step, string.Format("Unexpected function for frame #{0}. Expected '{1}', got {2}", i, location.CallStackFunctions[i], frames[i].Function));
						}
					}
					else if (step is EmbeddedIntegrationTest.TestStep.CreateTimeLabel createLabel)
					{
						if (Witness == null)
							throw new TestStepException(createLabel, "Cannot create a timing label for a project with no chronometer enabled. Please enable chronometer via VisualKernel Project Properties and disable Dynamic Analysis.");
						// Stamps the label with the current simulated time, counted in cycles as
						// the messages below report.
						createLabel.Timestamp = Witness.SimulatedTime;
						timeLabels[createLabel.LabelNumber] = createLabel;
					}
					else if (step is EmbeddedIntegrationTest.TestStep.VerifyTimeLabel verifyLabel)
					{
						if (Witness == null)
							throw new TestStepException(verifyLabel, "Cannot validate timing for a project with no chronometer enabled. Please enable chronometer via VisualKernel Project Properties and disable Dynamic Analysis.");
						EmbeddedIntegrationTest.TestStep.CreateTimeLabel label;
						// Number -1 measures from the stop before the latest one, and from 0 until
						// two stops have happened; stops at 100 and 250 with the target still at
						// 250 give elapsed 150.
						if (verifyLabel.LabelNumber == -1)
							label = new EmbeddedIntegrationTest.TestStep.CreateTimeLabel { LabelName = "previous step", Timestamp = beforePreviousTimeStamp.GetValueOrDefault() };
						else if (!timeLabels.TryGetValue(verifyLabel.LabelNumber, out label))
							throw new TestStepException(step, "Could not find a time label #" + verifyLabel.LabelNumber);

						ulong elapsed = Witness.SimulatedTime - label.Timestamp;
						string elapsedText = string.Format("{0} cycles", elapsed);
						if (Witness.Chronometer != null)
							elapsedText = elapsedText + " (" + Witness.Chronometer.FormatValue((long)elapsed) + ")";

						// Bounds are strict and a zero bound is off: with MinTicks 100 and
						// MaxTicks 200, elapsed must lie between 101 and 199.
						if (verifyLabel.MaxTicks > 0 && elapsed >= verifyLabel.MaxTicks)
							throw new TestStepException(step, string.Format("Too much time elapsed since {0}: {1}; expected less than {2} cycles", label.LabelName, elapsedText, verifyLabel.MaxTicks));
						if (verifyLabel.MinTicks > 0 && elapsed <= verifyLabel.MinTicks)
							throw new TestStepException(step, string.Format("Too little time elapsed since {0}: {1}; expected more than {2} cycles", label.LabelName, elapsedText, verifyLabel.MinTicks));

						string summary = elapsedText + " elapsed since " + label.LabelName;
						// With no chronometer and both bounds set, the summary reads e.g. '150
						// cycles elapsed since L (100 <= 150 <= 200)'.
						if (verifyLabel.MaxTicks > 0 || verifyLabel.MinTicks > 0)
						{
							summary += " (";
							if (verifyLabel.MinTicks > 0)
								summary += string.Format("{0} <= ", verifyLabel.MinTicks);
							summary += string.Format("{0}", elapsed);
							if (verifyLabel.MaxTicks > 0)
								summary += string.Format(" <= {0}", verifyLabel.MaxTicks);
							summary += ")";
						}
						reader.Post(new TestMessagePacket(TestMessageSeverity.tmsInfo, summary + "\n"));
					}
					else
						throw new TestStepException(step, "Unknown test step: " + step);
					step.Status = TrackableTaskStatus.Succeeded;
				}
				catch (Exception)
				{
					step.Status = TrackableTaskStatus.Failed;
					throw;
				}
			}
		}

		private void ProcessStop(EmbeddedIntegrationTest.TestStep.ResumeExecution act, StopRecord stop)
		{
			if (stop == null)
				throw new TestStepException(act, "Unknown empty stop record");

			// Shifts the history by one stop; with no observer the latest timestamp becomes null.
			beforePreviousTimeStamp = previousTimeStamp;
			previousTimeStamp = Witness?.SimulatedTime;

			if (act.ExpectedBreakpoint != null)
			{
				if (stop.Category != KnownStopReason.Breakpoint)
					throw new TestStepException(act, $"Unexpected stop reason: expected {nameof(KnownStopReason.Breakpoint)}, got {stop.Category}");
				var obj = stop.Breakpoint?.UserData;
				// Only breakpoints made by CreateBreakpoint steps hold an int in UserData, so any
				// other breakpoint fails the step.
				if (obj is int i)
				{
					if (i != act.ExpectedBreakpoint)
						throw new TestStepException(act, string.Format("Stopped at an unexpected breakpoint: expected #{0}, got #{1}", act.ExpectedBreakpoint, i));
				}
				else
					throw new TestStepException(act, "Stopped on a breakpoint not created by test logic");
			}
			else
			{
				// With no expected breakpoint, any stop reason except a breakpoint is accepted.
				if (stop.Category == KnownStopReason.Breakpoint)
					throw new TestStepException(act, $"Unexpected stop reason: {stop.Category}, expected any other reason");
			}
		}

		private void ResumeExecution(EmbeddedIntegrationTest.TestStep.ResumeExecution act)
		{
			string error;
			bool ok;
			// Continue resumes freely; StepInto, StepOver and StepOut map to the Step, Next and
			// Finish step kinds.
			switch (act.Type)
			{
				case ResumeExecutionType.Continue:
					ok = Proxy.Session.ResumeContinue(out error);
					break;
				case ResumeExecutionType.StepInto:
					ok = Proxy.Session.ExecuteStep(MiSession.StepKind2.Step, -1, false, out error);
					break;
				case ResumeExecutionType.StepOver:
					ok = Proxy.Session.ExecuteStep(MiSession.StepKind2.Next, -1, false, out error);
					break;
				case ResumeExecutionType.StepOut:
					ok = Proxy.Session.ExecuteStep(MiSession.StepKind2.Finish, -1, false, out error);
					break;
				default:
					throw new TestStepException(act, "Invalid step mode: " + act.Type);
			}
			if (!ok)
				throw new TestStepException(act, error ?? "Failed to resume session");
		}

		private CommandLog2.CodeTagLocation TryFindTestPoint(EmbeddedIntegrationTest.TestStep owner, string filePath, string tagName)
		{
			string fullPath = Path.GetFullPath(Path.Combine(SolutionDirectory, filePath));
			var ranges = tags.FindRanges(fullPath, tagName);
			// A null FilePath from FindRanges means the tag was not found.
			if (ranges.FilePath == null)
				throw new TestStepException(owner, "Could not find test tag " + tagName + " in " + fullPath);
			// Replaced with the debugger-side path so callers can pass it straight to line lookups
			// and breakpoint insertion.
			ranges.FilePath = Session.DirectoryMapping.LocalSourcePathToGDBSourcePath(fullPath, Session.CommandTransformer, false);
			return ranges;
		}

		private DebuggerSession.BreakpointManager.Breakpoint2 CreateBreakpoint(EmbeddedIntegrationTest.TestStep.CreateBreakpoint act)
		{
			var req = act.BreakpointRequest;
			var funcReq = req as EmbeddedIntegrationTest.BreakpointRequest.Function;
			if (funcReq != null)
			{
                return Proxy.Session.Options.CreateBreakpoint(funcReq.Name, false) ?? throw new TestStepException(act, "Failed to create a breakpoint at '" + funcReq.Name + "'");
			}

			var tagReq = req as EmbeddedIntegrationTest.BreakpointRequest.CodeTag;
			if (tagReq != null)
			{
				var tag = TryFindTestPoint(act, tagReq.RelativeFilePath, tagReq.Name);
				return Proxy.Session.Options.InsertBreakpoint(tag.FilePath, tag.Line + 1, null, true, false) ?? throw new TestStepException(act, "Failed to create a breakpoint for tag '" + tagReq.Name + "'");
			}

			throw new TestStepException(act, "Invalid breakpoint request");
		}

		public void Dispose()
		{
			// Deletes every breakpoint recorded in the dictionary when the test ends, whether it
			// passed or failed.
			foreach (var guid in AllocatedBreakpoints)
				Proxy.Session.Options.DeleteBreakpoint(guid.Value);
		}
	}
}
