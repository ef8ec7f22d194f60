/// <summary>
/// Debug event announcing that a bound breakpoint has become unbound; it passes null to the base
/// and returns the stored breakpoint on request.
/// </summary>
internal class BreakpointUnboundEvent : UnboundEventBase, Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointUnboundEvent2
{
	private BoundBreakpoint breakpoint;

	public BreakpointUnboundEvent(BoundBreakpoint breakpoint): base(null)
	{
		this.breakpoint = breakpoint;
	}

	public override System.Type EventType
	{
		get { return typeof(Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointUnboundEvent2); }
	}

	public int GetBreakpoint(out Microsoft.VisualStudio.Debugger.Interop.IDebugBoundBreakpoint2 ppBP)
	{
		ppBP = breakpoint;
		return 0;
	}

	public int GetReason(Microsoft.VisualStudio.Debugger.Interop.enum_BP_UNBOUND_REASON[] pdwUnboundReason)
	{
		// The reason is fixed at code-unloaded whatever led to the unbinding, and the caller must
		// pass an array with at least one element.
		pdwUnboundReason[0] = Microsoft.VisualStudio.Debugger.Interop.enum_BP_UNBOUND_REASON.BPUR_CODE_UNLOADED;
		return 0;
	}
}
