/// <summary>
/// A breakpoint that also offers its bound addresses, hardware flag, ignore and pass counts and
/// condition.
/// </summary>
public interface IAdvancedBreakpoint
{
    IBreakpointInstance[] Locations { get; }
    bool IsHardware { get; }
    int IgnoreCount { get; set; }
    void SetPassCount(PassCountMode mode, int count);
    void SetCondition(string condition, bool isExpression);
}
