using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisualGDB.TestEngine;
using VisualGDB.TestEngine.TestReportingProtocolReader;
using KnownStopReason = GDBController.KnownStopReason;

/// <summary>
/// Test reporting of ESP-IDF (Unity/Greentea) test programs: the program prints what it runs and
/// how each test ends to its console, so the console lines are matched against the reporting
/// channel's expressions and turned into the packets of the test reporting protocol (test
/// started, failed, ended; the line itself as a message). A stop in one of the test framework's
/// error functions is reported as a failure of the running test. The session-end line, the
/// end of the program or ReportResult end the stream.
/// </summary>
internal class GreenteaTestIdentifier : ITestReportStream
{
	readonly DebuggerSession _Session;
	readonly ESPIDFTestSelection _Selection;
	readonly ESPIDFTestReportingChannel _Channel;
	readonly TestCaseInfo[] _Tests;
	readonly DiscoveryContext.TestFilter _Filter;
	readonly List<byte> _Queue = new List<byte>();
	readonly Semaphore _DataAvailable = new Semaphore(0, int.MaxValue);
	readonly object _ErrorBreakpointTag = new object();
	string _PartialLine = "";
	string _CurrentTest;
	bool _Ended;

	public event EventHandler StreamClosed;

	/// <summary>Raised when the program stops in an error function of the test framework; the handler may ask for the tests to be suspended.</summary>
	public event EventHandler<TestFailureEventArgs> FailureReported;

	public GreenteaTestIdentifier(DebuggerSession session, ProjectContext4 context, ESPIDFTestSelection selection, ESPIDFTestReportingChannel channel, IEnumerable<TestCaseInfo> tests, DiscoveryContext.TestFilter filter)
	{
		_Session = session;
		_Selection = selection ?? throw new ArgumentNullException(nameof(selection));
		_Channel = channel ?? throw new ArgumentNullException(nameof(channel));
		_Tests = tests?.ToArray() ?? new TestCaseInfo[0];
		_Filter = filter;

		if (_Session != null)
		{
			foreach (var function in _Selection.ErrorFunctions ?? new string[0])
			{
				var breakpoint = _Session.Options.TryCreateBreakpoint(function, out string error, false);
				if (breakpoint != null)
					breakpoint.UserData = _ErrorBreakpointTag;
			}
			_Session.BeforeStop += OnStop;
		}
	}

	void OnStop(GdbSession session, StopEvent stop)
	{
		if (stop.StopReason != KnownStopReason.BreakpointReached || stop.Payload != _ErrorBreakpointTag)
			return;

		string test = _CurrentTest ?? "(unknown test)";
		Enqueue(new TestFailedPacket(new TestFailedPacket.TestObject[] { new TestFailedPacket.TestObject.ErrorSummary("The test framework reported an error in " + test) }).Synthesize());
		using (var scope = stop.Frame.Begin(false))
			FailureReported?.Invoke(this, new TestFailureEventArgs(scope, 1));
	}

	/// <summary>The test of the list that the name printed on the console stands for (its unique, structured or display name).</summary>
	TestCaseInfo? FindTest(string name)
	{
		foreach (var test in _Tests)
			if (test.UniqueName == name || test.LookupName == name || test.DisplayName == name)
				return test;
		return null;
	}

	/// <summary>Console output: whole lines are matched; the rest waits for its line end.</summary>
	public void ReportMessage(TestMessageSeverity severity, string message)
	{
		if (severity != TestMessageSeverity.tmsInfo)
		{
			Enqueue(new TestMessagePacket(severity, message).Synthesize());
			return;
		}

		string text = _PartialLine + message;
		var lines = text.Replace("\r\n", "\n").Split('\n');
		_PartialLine = lines[lines.Length - 1];
		for (int i = 0; i < lines.Length - 1; i++)
			ProcessLine(lines[i]);
	}

	void ProcessLine(string line)
	{
		Enqueue(new TestMessagePacket(TestMessageSeverity.tmsInfo, line).Synthesize());

		var running = _Channel.RunningTestMessage?.Match(line);
		if (running != null && running.Success)
		{
			string name = running.Groups.Length > 1 ? running.Groups[1].Content : line;
			var function = _Channel.TestFunctionRegex?.Match(name);
			if (function != null && function.Success && function.Groups.Length > 1)
				name = function.Groups[1].Content;
			var test = FindTest(name);
			// Tests left out of the selection are still run by the program; they are not reported.
			if (test.HasValue && _Filter != null && !_Filter(test.Value))
			{
				_CurrentTest = null;
				return;
			}
			_CurrentTest = test?.UniqueName ?? name;
			Enqueue(new TestStartingPacket { TestName = _CurrentTest }.Synthesize());
			return;
		}

		if (_CurrentTest != null && _Channel.TestFailedMessage?.IsMatch(line) == true)
		{
			Enqueue(new TestFailedPacket(new TestFailedPacket.TestObject[] { new TestFailedPacket.TestObject.ErrorSummary(line.Trim()) }).Synthesize());
			EndCurrentTest();
			return;
		}

		if (_CurrentTest != null && _Channel.TestSucceededMessage?.IsMatch(line) == true)
		{
			EndCurrentTest();
			return;
		}

		if (_Channel.SessionEndMessage?.IsMatch(line) == true)
			ReportResult(TestModeTerminationReason.TargetExited, _Session);
	}

	void EndCurrentTest()
	{
		Enqueue(new TestEndedPacket().Synthesize());
		_CurrentTest = null;
	}

	/// <summary>Packets made elsewhere (a failure found by the session) go into the stream as they are.</summary>
	public void WriteData(byte[] data, TestModeTerminationReason result, DebuggerSession session)
	{
		Enqueue(data);
	}

	/// <summary>Ends the stream: a test still running is reported as ended; Read returns 0 once the queue is empty.</summary>
	public void ReportResult(TestModeTerminationReason result, DebuggerSession session)
	{
		if (_Ended)
			return;
		if (_PartialLine != "")
		{
			string last = _PartialLine;
			_PartialLine = "";
			ProcessLine(last);
		}
		if (_CurrentTest != null)
			EndCurrentTest();
		_Ended = true;
		_DataAvailable.Release();
	}

	void Enqueue(byte[] data)
	{
		if (data == null || data.Length == 0)
			return;
		lock (_Queue)
			_Queue.AddRange(data);
		_DataAvailable.Release();
		StreamClosed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Blocks until packets are queued or the stream has ended; 0 means the end.</summary>
	public int Read(byte[] buffer, int offset, int count)
	{
		while (true)
		{
			lock (_Queue)
			{
				if (_Queue.Count > 0)
				{
					int done = Math.Min(count, _Queue.Count);
					_Queue.CopyTo(0, buffer, offset, done);
					_Queue.RemoveRange(0, done);
					return done;
				}
				if (_Ended)
				{
					_DataAvailable.Release();
					return 0;
				}
			}
			_DataAvailable.WaitOne();
		}
	}

	public void Dispose()
	{
		if (_Session != null)
			_Session.BeforeStop -= OnStop;
		_Ended = true;
		_DataAvailable.Release();
	}
}
