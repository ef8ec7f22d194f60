using System;
using System.Threading;

/// <summary>
/// The IDE-side state of one debug session: debugger operations that the package runs on it
/// (while any runs, the COM message filter has calls on the IDE's Debugger object retried later,
/// see ActiveOperationCount), and a pending instruction step that turns the next step-into into
/// a step by one instruction. The session's state enum is DebugState.
/// </summary>
public class SessionDebugState
{
	static int activeOperationCount;

	/// <summary>The number of package operations running on any session's debugger now.</summary>
	public static int ActiveOperationCount => Volatile.Read(ref activeOperationCount);

	int suppressedStops;
	int instructionStepPending;

	public SessionDebugState(DebugSession session)
	{
		Session = session;
	}

	/// <summary>The session this state belongs to.</summary>
	public DebugSession Session { get; }

	/// <summary>
	/// Marks an operation (a break, a change, a resume) whose temporary stop is not a
	/// user-visible break; it counts as running until the returned object is disposed.
	/// </summary>
	public IDisposable SuppressStopEvents()
	{
		Interlocked.Increment(ref suppressedStops);
		Interlocked.Increment(ref activeOperationCount);
		return new OperationScope(this);
	}

	/// <summary>Makes the next step-into of this session step by one instruction.</summary>
	public void PrepareInstructionStep()
	{
		Interlocked.Exchange(ref instructionStepPending, 1);
	}

	/// <summary>True once after PrepareInstructionStep; the step that takes it clears it.</summary>
	public bool TakeInstructionStep()
	{
		return Interlocked.Exchange(ref instructionStepPending, 0) != 0;
	}

	/// <summary>The session's gdb, as the tool windows ask for it.</summary>
	public SessionInfo GetSessionInfo()
	{
		return new SessionInfo(Session.Debugger);
	}

	/// <summary>The gdb session a debug session runs on; ActiveSession is null before gdb starts.</summary>
	public struct SessionInfo
	{
		public readonly DebuggerSession ActiveSession;

		public SessionInfo(DebuggerSession activeSession)
		{
			ActiveSession = activeSession;
		}
	}

	sealed class OperationScope : IDisposable
	{
		SessionDebugState owner;

		public OperationScope(SessionDebugState owner)
		{
			this.owner = owner;
		}

		public void Dispose()
		{
			var o = Interlocked.Exchange(ref owner, null);
			if (o == null)
				return;
			Interlocked.Decrement(ref o.suppressedStops);
			Interlocked.Decrement(ref activeOperationCount);
		}
	}
}
