/// <summary>
/// Node of a call tree holding an address, depth, call count and three time totals, with children
/// keyed by string.
/// </summary>
public class CallTreeNode {
    public ulong Address;
    public int Depth;
    public int CallCount;
    public long TotalTime;
    public long SelfTime;
    public long ChildTime;
    public LanlaLix.CallTreeNodeType NodeType;
    public System.Collections.Generic.Dictionary<string, CallTreeNode> Children = new System.Collections.Generic.Dictionary<string, CallTreeNode>();
}
