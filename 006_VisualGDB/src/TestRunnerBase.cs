using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisualGDB.TestEngine.TestReportingProtocolReader;

/// <summary>
/// Base of the engines that run the selected tests of a project in a debug session and turn
/// what happens into a stream of test report packets. It keeps the tests and the filter that
/// selects them, a watchdog that fails the current test when it runs too long, an abort event
/// for the engine's waits, and the frame the debugger should show after a failure.
/// </summary>
internal abstract class TestRunnerBase : IDisposable
{
	/// <summary>
	/// Where the debugger should stop once the run has stopped on a failure: the project whose
	/// session it is (PreviousFile) and the frame of the failing call stack (PreviousLine).
	/// </summary>
	public struct StopLocation
	{
		public string PreviousFile;
		public int PreviousLine;
	}

	protected readonly ProjectContext4 m_Context;
	protected readonly TestCaseInfo[] m_tests;
	protected readonly ManualResetEvent abortEvent = new ManualResetEvent(false);
	protected Exception m_exceptionReportedDuringHook;
	/// <summary>When the pending exception report was made; DateTime.MinValue when none is pending.</summary>
	protected DateTime m_exceptionReportTimeStamp;
	protected BreakpointStartContext m_breakpointStartContext;

	readonly int _DefaultTimeoutMS;
	readonly object _WatchdogLock = new object();
	Timer _Watchdog;
	bool _TestFilterReleased;
	bool _Disposed;

	/// <summary>
	/// Asked for every test whether it is part of this run; a test is run only when every
	/// handler accepts it. With no handler every test is run.
	/// </summary>
	public event Func<TestCaseInfo, bool> OnTestFinished;

	public StopLocation? Status { get; protected set; }

	/// <param name="testTimeoutMS">The longest time one test may run; 0 for no limit.</param>
	protected TestRunnerBase(ProjectContext4 context, int testTimeoutMS, IEnumerable<TestCaseInfo> tests)
	{
		m_Context = context;
		_DefaultTimeoutMS = testTimeoutMS;
		m_tests = tests?.ToArray() ?? new TestCaseInfo[0];
	}

	protected bool IsTestSelected(TestCaseInfo test)
	{
		if (_TestFilterReleased)
			return true;
		var filter = OnTestFinished;
		if (filter == null)
			return true;
		foreach (Func<TestCaseInfo, bool> handler in filter.GetInvocationList())
		{
			if (!handler(test))
				return false;
		}
		return true;
	}

	/// <summary>
	/// Called before the debug session starts: the engine adjusts the session settings for the
	/// tests here. The base arms the watchdog for the first test.
	/// </summary>
	public virtual void PrepareDebugSession()
	{
		abortEvent.Reset();
		Status = null;
		SetCurTestTimeoutMS(_DefaultTimeoutMS);
	}

	/// <summary>
	/// Starts the tests (or attaches to the session running them) and returns the stream their
	/// report packets arrive in.
	/// </summary>
	public abstract IBasicStream CreateReportStream();

	public abstract void ReportFailure(DebuggerSession session, GdbSession.ThreadContext thread, string reason, int skippedFrames, bool abortFurtherTests);

	/// <summary>
	/// The debug session has ended: the watchdog stops, waits are released and every test counts
	/// as selected from now on.
	/// </summary>
	public virtual void CompleteReporting()
	{
		StopWatchdog();
		abortEvent.Set();
		ReleaseTestFilter();
	}

	public virtual void OnSessionClosed()
	{
		CompleteReporting();
	}

	protected virtual void ReleaseTestFilter()
	{
		_TestFilterReleased = true;
	}

	/// <summary>
	/// Restarts the watchdog of the current test with the given limit; 0 or less turns it off.
	/// When it fires, the test is reported as failed and the run is ended.
	/// </summary>
	protected void SetCurTestTimeoutMS(int timeoutMS)
	{
		lock (_WatchdogLock)
		{
			_Watchdog?.Dispose();
			_Watchdog = null;
			if (timeoutMS > 0 && !_Disposed)
				_Watchdog = new Timer(OnWatchdogExpired, timeoutMS, timeoutMS, Timeout.Infinite);
		}
	}

	void StopWatchdog()
	{
		lock (_WatchdogLock)
		{
			_Watchdog?.Dispose();
			_Watchdog = null;
		}
	}

	void OnWatchdogExpired(object state)
	{
		lock (_WatchdogLock)
		{
			if (_Watchdog == null)
				return;
			_Watchdog.Dispose();
			_Watchdog = null;
		}

		try
		{
			// No session is passed: the program may be running, so no call stack is read.
			ReportFailure(null, default(GdbSession.ThreadContext), string.Format("The test did not finish within {0} seconds", (int)state / 1000), 0, true);
		}
		catch (Exception ex)
		{
			Logger.Logger7.LogException(ex, "failed to report a test timeout");
		}
	}

	/// <summary>
	/// A failure packet with the reason and, when the session can give it, the call stack of the
	/// thread without its first skippedFrames frames. The frame to show after the run is
	/// remembered in Status.
	/// </summary>
	protected TestFailedPacket CreateTestFailedPacket(DebuggerSession session, GdbSession.ThreadContext thread, string reason, int skippedFrames)
	{
		var objects = new List<TestFailedPacket.TestObject>();
		objects.Add(new TestFailedPacket.TestObject.ErrorSummary(reason));

		if (session != null)
		{
			try
			{
				var frames = session.GetThreadFrames(thread.Id, true, true);
				if (frames != null && frames.Length > 0)
					objects.Add(TestRunSession.BuildCallStack(frames, Math.Max(0, skippedFrames), m_Context));
			}
			catch (Exception ex)
			{
				Logger.Logger7.LogException(ex, "failed to read the call stack of a failed test");
			}
		}

		Status = new StopLocation { PreviousFile = m_Context?.ProjectName, PreviousLine = Math.Max(0, skippedFrames) };
		return new TestFailedPacket(objects.ToArray());
	}

	public virtual void Dispose()
	{
		_Disposed = true;
		StopWatchdog();
		abortEvent.Set();
	}
}
