/*
 * Reports to the debugger that a pending breakpoint has produced bound breakpoints. The
 * constructor stores both, passing null to the base. GetPendingBreakpoint hands the stored pending
 * breakpoint back as is. EnumBoundBreakpoints wraps the bound array in an enumerator from
 * BreakpointContext.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

internal class BreakpointBoundEvent : BreakpointEventBase, IDebugBreakpointBoundEvent2
{
    private readonly BreakpointContext _pb;
    private readonly BoundBreakpoint[] _bps;

    public BreakpointBoundEvent(BreakpointContext pendingBreakpoint, BoundBreakpoint[] boundBreakpoints)
        : base(null)
    {
        _pb  = pendingBreakpoint;
        _bps = boundBreakpoints;
    }

    public override Type BoundEventType => typeof(IDebugBreakpointBoundEvent2);

    public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
    {
        // Array covariance turns the BoundBreakpoint array into the interface array by reference,
        // without copying.
        IDebugBoundBreakpoint2[] bps = _bps;
        ppEnum  = BreakpointContext.CreateBoundBreakpointEnumerator(bps);
        return VSConstants.S_OK;
    }

    public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
    {
        ppPendingBP = _pb;
        return VSConstants.S_OK;
    }
}
