/// <summary>
/// The breakpoint side of a debug session, as the session's Breakpoints property gives it.
/// </summary>
public interface IBreakpointHost
{
}
