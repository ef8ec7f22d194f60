/*
 * Event objects for the Visual Studio debugger interop interfaces, covering thread exit,
 * breakpoint hit, bound, unbound and error, and expression-evaluation completion. Each class
 * stores what it is given at construction and hands it back unchanged through its interface's
 * getter methods, returning S_OK. Each class overrides EventInterface to name the single
 * debug-event interface it stands for. Most pass a program to their base constructor; the unbound
 * and error events pass null.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

#region ThreadExitEvent
internal class ThreadExitEvent : DebugEventBase, IDebugThreadDestroyEvent2
{
	/// <summary>
	/// Stored by the constructor but not read by any member of this class.
	/// </summary>
	readonly ProgramContext _Thread;
	readonly uint _ExitCode;

	public ThreadExitEvent(ProgramContext t, uint exitCode)
		: base(t.Program)
	{
		// The base receives the thread's owning program, while the thread itself is kept here.
		_Thread = t; _ExitCode = exitCode;
	}

	public override Type EventInterface { get { return typeof(IDebugThreadDestroyEvent2); } }
	/// <summary>
	/// The exit code fixed at construction is returned as is; 0 equals S_OK.
	/// </summary>
	public int GetExitCode(out uint pdwExitCode)
	{
		pdwExitCode = _ExitCode;
		return 0;
	}
}
#endregion

#region BreakpointHitEvent
internal class BreakpointHitEvent : ProgramEventBase, IDebugBreakpointEvent2
{
	readonly ProgramContext _Thread;

	public BreakpointHitEvent(ProgramContext thread)
		: base(thread.Program)
	{
		_Thread = thread;
	}

	public override Type EventInterface { get { return typeof(IDebugBreakpointEvent2); } }

	/// <summary>
	/// Builds a fresh enumerator on each call from the thread that hit, so the bound breakpoints it
	/// lists are worked out from that thread.
	/// </summary>
	public int EnumBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnumBp)
	{
		ppEnumBp = BreakpointCollection.MakeBreakpointArray(_Thread);
		return VSConstants.S_OK;
	}
}
#endregion

#region BreakpointBoundEvent
internal class BreakpointBoundEvent : DebugEventBase, IDebugBreakpointBoundEvent2
{
	readonly IDebugPendingBreakpoint2 _PendingBreakpoint;

	public BreakpointBoundEvent(IDebugProgram2 program, IDebugPendingBreakpoint2 pending)
		: base(program)
	{
		_PendingBreakpoint = pending;
	}

	public override Type EventInterface { get { return typeof(IDebugBreakpointBoundEvent2); } }

	/// <summary>
	/// Forwards the pending breakpoint's own enumeration and its HRESULT, so this event lists
	/// exactly what that breakpoint has bound at call time.
	/// </summary>
	public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
	{
		return _PendingBreakpoint.EnumBoundBreakpoints(out ppEnum);
	}

	public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
	{
		ppPendingBP = _PendingBreakpoint;
		return VSConstants.S_OK;
	}
}
#endregion

#region BreakpointUnboundEvent
internal class BreakpointUnboundEvent : BoundEventBase, IDebugBreakpointUnboundEvent2
{
	readonly BoundBreakpoint _Bound;

	public BreakpointUnboundEvent(BoundBreakpoint bound)
		: base(null)
	{
		_Bound = bound;
	}

	public override Type EventInterface { get { return typeof(IDebugBreakpointUnboundEvent2); } }

	public int GetBreakpoint(out IDebugBoundBreakpoint2 ppBP)
	{
		ppBP = _Bound;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Writes only pReason[0], so the caller must supply an array of at least one element. The
	/// reason is code-unloaded whatever made the breakpoint unbind.
	/// </summary>
	public int GetReason(enum_BP_UNBOUND_REASON[] pReason)
	{
		pReason[0] = enum_BP_UNBOUND_REASON.BPUR_CODE_UNLOADED;
		return VSConstants.S_OK;
	}
}
#endregion

#region ErrorBreakpointEvent
internal class ErrorBreakpointEvent : DebugEventBase, IDebugBreakpointErrorEvent2
{
	readonly IDebugErrorBreakpoint2 _Breakpoint;

	public ErrorBreakpointEvent(IDebugErrorBreakpoint2 er)
		: base(null)
	{
		_Breakpoint = er;
	}

	public override Type EventInterface { get { return typeof(IDebugBreakpointErrorEvent2); } }
	public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 ppErrorBP)
	{
		ppErrorBP = _Breakpoint;
		return VSConstants.S_OK;
	}
}

/// <summary>
/// Unlike ErrorBreakpointEvent, this event hands out the whole breakpoint collection as the error
/// breakpoint, so BreakpointCollection must implement IDebugErrorBreakpoint2.
/// </summary>
internal class BreakpointErrorEvent : BoundEventBase, IDebugBreakpointErrorEvent2
{
	readonly BreakpointCollection _Breakpoints;

	public BreakpointErrorEvent(BreakpointCollection breakpoints)
		: base(null)
	{
		_Breakpoints = breakpoints;
	}

	public override Type EventInterface { get { return typeof(IDebugBreakpointErrorEvent2); } }
	public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 ppErrorBP)
	{
		ppErrorBP = _Breakpoints;
		return VSConstants.S_OK;
	}
}
#endregion

#region DebugExpression
internal partial class DebugExpression : VisualGDB.ComHelperBase, IDebugExpression2, IDebugProperty3, IDebugProperty2
{
	/// <summary>
	/// Both GetExpression and GetResult return the same DebugExpression, which works because that
	/// class implements IDebugExpression2 and IDebugProperty2 alike.
	/// </summary>
	private class ExpressionEvaluationCompleteEvent : DebugEventBase, IDebugExpressionEvaluationCompleteEvent2
	{
		readonly DebugExpression _Expression;

		public ExpressionEvaluationCompleteEvent(IDebugProgram2 program, DebugExpression expr)
			: base(program)
		{
			_Expression = expr;
		}
		public override Type EventInterface { get { return typeof(IDebugExpressionEvaluationCompleteEvent2); } }

		public int GetExpression(out IDebugExpression2 ppExpr)
		{
			ppExpr = _Expression;
			return VSConstants.S_OK;
		}

		public int GetResult(out IDebugProperty2 ppResult)
		{
			ppResult = _Expression;
			return VSConstants.S_OK;
		}
	}
}
#endregion
