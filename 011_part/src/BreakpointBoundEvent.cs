/*
 * Wraps a pending breakpoint and the breakpoints bound from it as a debug event whose interface
 * type is IDebugBreakpointBoundEvent2. Handlers read the pending breakpoint directly, or enumerate
 * the bound breakpoints through an enumerator built from the stored array.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

class BreakpointBoundEvent : DebugEventBase, IDebugBreakpointBoundEvent2
{
	readonly PendingBreakpoint _PendingBreakpoint;
	readonly BoundBreakpoint[] _BoundBreakpoints;

	public BreakpointBoundEvent(PendingBreakpoint pendingBreakpoint, BoundBreakpoint[] boundBreakpoints)
		: base(null)
	{
		_PendingBreakpoint = pendingBreakpoint;
		_BoundBreakpoints = boundBreakpoints;
	}

	public override Type EventInterfaceType
	{
		get
		{
			return typeof(IDebugBreakpointBoundEvent2);
		}
	}

	public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
	{
		ppEnum = PendingBreakpoint.CreateEnumerator(_BoundBreakpoints);
		return VSConstants.S_OK;
	}

	public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
	{
		ppPendingBP = _PendingBreakpoint;
		return VSConstants.S_OK;
	}
}
