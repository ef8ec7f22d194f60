/// <summary>
/// Exposes MainRegion as this graph's only node and SymbolList as its outputs. FindNode returns
/// MainRegion only for GraphOptions.Default and null for any other option. Toolchain reads the
/// Context of MainRegion's owning graph when that graph is a ComponentRecord, and is null
/// otherwise.
/// </summary>
internal class DebugSymbolInfo : BuildGraph.IBuildGraph
{
    public BuildGraph.BuildNode[] RegionArray;
    public ChildItemNode[] SymbolList;
    public DebugContext Context;
    public BuildGraph.BuildNode SecondaryRegion;
    public BuildGraph.BuildNode MainRegion;

    public DebugContext Toolchain
    {
        get
        {
            return (MainRegion?.Graph as ComponentRecord)?.Context;
        }
    }

    public BuildGraph.BuildNode[] Nodes
    {
        get
        {
            return new BuildGraph.BuildNode[] { MainRegion };
        }
    }

    public ChildItemNode[] Outputs
    {
        get
        {
            return SymbolList;
        }
    }

    public BuildGraph.BuildNode FindNode(BuildGraph.GraphOptions options)
    {
        if (options == BuildGraph.GraphOptions.Default)
            return MainRegion;
        return null;
    }
}
