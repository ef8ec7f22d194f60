/// <summary>
/// Debug event for a breakpoint being hit, built from a BreakpointBinding whose k value goes to the
/// base and which the event keeps.
/// </summary>
internal class BreakpointEvent : BreakpointEventBase, Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointEvent2
{
	private BreakpointBinding data;

	public BreakpointEvent(BreakpointBinding de): base(de.k)
	{
		this.data = de;
	}

	public override System.Type EventType
	{
		get { return typeof(Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointEvent2); }
	}

	public int EnumBreakpoints(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2 ppEnum)
	{
		ppEnum = BreakpointEnumerator.c(b);
		return 0;
	}
}
