/*
 * Keeps a step going past intermediate stops by setting a breakpoint at a captured code address
 * and deciding on each stop whether the step is done. Arm captures the frame base and function
 * name of frame 0, or of frame 1 with its address. StartWatch then places the breakpoint on a
 * worker thread under a stop lease, and OnStopped hands each stop to CheckStop on another worker.
 * isArmed, stepContext and activeBreakpoint are shared between the caller and those threads.
 */
using System.Threading;
using GDBController;

class StopWorkaround
{
	class StepContext
	{
		public ulong FrameBase;
		public ulong TargetAddress;
		public int FrameLevel;
		public string ThreadKey;
	}

	bool isArmed;
	StepContext stepContext;
	DebuggerSession.BreakpointManager.Breakpoint2 activeBreakpoint;

	void ReplaceBreakpoint(DebuggerSession session, DebuggerSession.BreakpointManager.Breakpoint2 breakpoint)
	{
		// The swap is atomic, so only one caller deletes the previous breakpoint. Passing null
		// just removes the current one.
		var previous = Interlocked.Exchange(ref activeBreakpoint, breakpoint);
		if (previous != null)
			session.Options.DeleteBreakpoint(previous);
	}

	public void StartWatch(DebuggerSession session, int threadId)
	{
		if (!isArmed || activeBreakpoint != null)
			return;

		CommandScope scope = session.RequestStopLease(false);
		if (scope != null)
		{
			new Thread(delegate ()
			{
				using (scope)
					PlaceReturnBreakpoint(session, threadId);
			}).Start();
		}
	}

	/// <summary>
	/// With no stored address, looks for a frame whose function and frame base equal the captured
	/// ones and takes its address. If no breakpoint gets placed or the context belongs to another
	/// thread, execution resumes instead.
	/// </summary>
	void PlaceReturnBreakpoint(DebuggerSession session, int threadId)
	{
		StepContext context = stepContext;
		if (context != null && activeBreakpoint == null && context.FrameLevel == threadId)
		{
			if (context.TargetAddress == 0)
			{
				MiSession.StackFrame2[] frames = session.GetThreadFrames(threadId, false, false, -1, 0);
				if (frames != null)
				{
					foreach (var frame in frames)
					{
						if (frame.Function != context.ThreadKey)
							continue;

						GdbSessionBase.StackFrame2 frameInfo = session.GetFrame(threadId, frame.Level, false);
						if (frameInfo != null && frameInfo.Address == context.FrameBase)
							context.TargetAddress = frame.Address;
					}
				}
			}

			if (context.TargetAddress != 0)
			{
				try
				{
					var breakpoint = session.Options.CreateBreakpointAtAddress(context.TargetAddress, false, false);
					ReplaceBreakpoint(session, breakpoint);
					if (breakpoint != null)
						return;
				}
				catch
				{
				}
			}
		}

		session.ResumeExecution();
	}

	public void Arm(DebuggerSession session, int threadId, bool useCallerFrame)
	{
		isArmed = true;
		if (useCallerFrame)
			stepContext = CaptureContext(session, threadId, 1, true);
		else
			stepContext = CaptureContext(session, threadId, 0, false);
	}

	public void OnStopped(DebuggerSession session, int threadId, KnownStopReason reason, int breakpointNumber)
	{
		if (activeBreakpoint != null)
		{
			CommandScope scope = session.RequestStopLease(false);
			if (scope != null)
			{
				// Evaluated on the calling thread, right after activeBreakpoint was seen to be
				// non-null.
				bool hitOwnBreakpoint = reason == KnownStopReason.Breakpoint && breakpointNumber == activeBreakpoint.Number;
				new Thread(delegate ()
				{
					using (scope)
						CheckStop(session, threadId, hitOwnBreakpoint, scope);
				}).Start();
				return;
			}
		}

		// With no breakpoint placed or no lease granted, the step counts as finished.
		isArmed = false;
	}

	void CheckStop(DebuggerSession session, int threadId, bool hitOwnBreakpoint, CommandScope scope)
	{
		StepContext context = stepContext;
		// A frame base below the captured one is read as a deeper call. If a frame with the
		// captured function and base is still on the stack, the breakpoint stays.
		if (hitOwnBreakpoint && context != null && context.FrameBase != 0)
		{
			GdbSessionBase.StackFrame2 currentFrame = session.GetFrame(threadId, 0, false);
			if (currentFrame != null && currentFrame.Address < context.FrameBase)
			{
				MiSession.StackFrame2[] frames = session.GetThreadFrames(threadId, false, false, -1, 0);
				if (frames != null)
				{
					foreach (var frame in frames)
					{
						if (frame.Function != context.ThreadKey)
							continue;

						GdbSessionBase.StackFrame2 frameInfo = session.GetFrame(threadId, frame.Level, false);
						if (frameInfo != null && frameInfo.Address == context.FrameBase)
						{
							//Still deeper inside the original function: keep going until the breakpoint is hit in its own frame
							scope.Release();
							return;
						}
					}
				}
			}
		}

		// Any other stop ends the step: the breakpoint is deleted and the watcher disarmed.
		ReplaceBreakpoint(session, null);
		isArmed = false;
	}

	static StepContext CaptureContext(DebuggerSession session, int threadId, int level, bool captureAddress)
	{
		GdbSessionBase.StackFrame2 frameInfo = session.GetFrame(threadId, level, false);
		if (frameInfo == null)
			return null;

		// FrameLevel stores the thread id and ThreadKey the function name; both are compared later
		// against stops. A null frame gives a null context, so PlaceReturnBreakpoint just resumes
		// and CheckStop just disarms.
		StepContext context = new StepContext { FrameBase = frameInfo.Address, FrameLevel = threadId };
		MiSession.StackFrame2[] frames = session.GetThreadFrames(threadId, false, false, 1, level);
		if (frames != null && frames.Length != 0)
		{
			context.ThreadKey = frames[0].Function;
			if (captureAddress)
				context.TargetAddress = frames[0].Address;
		}
		return context;
	}
}
