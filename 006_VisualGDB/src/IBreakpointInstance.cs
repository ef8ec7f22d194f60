/// <summary>
/// One address a breakpoint is bound at; a breakpoint in inlined or templated code has several.
/// </summary>
public interface IBreakpointInstance
{
    ulong Address { get; }
    bool IsEnabled { get; set; }
    object Tag4 { get; set; }
    void Disable();
}
