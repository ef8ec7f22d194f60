/// <summary>
/// One node of a tracepoint's capture schema: the value captured, the nodes captured under it,
/// its position among its siblings before reordering, and the register it is stored in when other
/// items use it as a count (-1 when none do).
/// </summary>
public class TraceItemNode
{
    public readonly IDebugValueInfo Value;
    public readonly TraceItemNode[] Children;
    public readonly int OriginalIndex;
    public readonly int Register;

    public TraceItemNode(IDebugValueInfo value, TraceItemNode[] children, int originalIndex, int register)
    {
        Value = value;
        Children = children;
        OriginalIndex = originalIndex;
        Register = register;
    }
}
