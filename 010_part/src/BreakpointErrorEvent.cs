/// <summary>
/// Debug event reporting a breakpoint that failed to bind; it returns the error breakpoint given at
/// construction with 0 (S_OK).
/// </summary>
internal class BreakpointErrorEvent : EventBase, Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointErrorEvent2
{
	private Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpoint2 errorBreakpoint;

	/// <summary>
	/// The base gets null, so the event is tied to no program.
	/// </summary>
	public BreakpointErrorEvent(Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpoint2 ebp): base(null)
	{
		errorBreakpoint = ebp;
	}

	public override System.Type EventType
	{
		get { return typeof(Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointErrorEvent2); }
	}

	public int GetErrorBreakpoint(out Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpoint2 ppErrorBP)
	{
		ppErrorBP = errorBreakpoint;
		return 0;
	}
}
