/// <summary>
/// What a debugger breakpoint belongs to (the IDE's breakpoint object for it).
/// </summary>
public interface IBreakpointOwner
{
}
