/// <summary>
/// Whether a breakpoint hit was a code breakpoint or a data breakpoint (watchpoint).
/// </summary>
public enum BreakpointKind
{
    Code,
    Data,
}
