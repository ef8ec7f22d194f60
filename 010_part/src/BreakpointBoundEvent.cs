/// <summary>
/// Debug event reporting that a pending breakpoint has bound. It keeps that pending breakpoint,
/// returns it directly with 0 (S_OK), and leaves enumeration of the bound breakpoints to it.
/// </summary>
internal class BreakpointBoundEvent : EventBase, Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointBoundEvent2
{
	private Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2 breakpoint;

	public BreakpointBoundEvent(Microsoft.VisualStudio.Debugger.Interop.IDebugProgram2 program, Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2 breakpoint): base(program)
	{
		this.breakpoint = breakpoint;
	}

	public override System.Type EventType
	{
		get { return typeof(Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointBoundEvent2); }
	}

	public int EnumBoundBreakpoints(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2 ppBPs)
	{
		// Both the enumerator and the HRESULT come straight from the pending breakpoint, so an
		// empty or failed enumeration reaches the caller unchanged.
		return breakpoint.EnumBoundBreakpoints(out ppBPs);
	}

	public int GetPendingBreakpoint(out Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2 ppPendingBP)
	{
		ppPendingBP = breakpoint;
		return 0;
	}
}
