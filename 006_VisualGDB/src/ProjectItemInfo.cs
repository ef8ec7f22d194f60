/*
 * Describes a sketch as a tree item, together with its build graph. SketchBuildGraph only stores
 * outputs and returns null for Nodes and FindNode. ProjectItemInfo shows the Arduino icon and the
 * path's file name, and it keeps the node's graph when that is a SketchBuildGraph, else null.
 */
using MeldeTia.Tools;
class SketchBuildGraph : BuildGraph.IBuildGraph
{
    private ChildItemNode[] _Outputs;
    private readonly DebugContext _Toolchain;

    public ChildItemNode[] Outputs
    {
        get { return _Outputs; }
        set { _Outputs = value; }
    }

    public BuildGraph.BuildNode[] Nodes
    {
        get { return null; }
    }

    public DebugContext Toolchain
    {
        get { return _Toolchain; }
    }

    public BuildGraph.BuildNode FindNode(BuildGraph.GraphOptions options)
    {
        return null;
    }
}

class ProjectItemInfo : BuildTargetNode
{
    public readonly SketchBuildGraph Extension;

    public ProjectItemInfo(SourcesInfo sources, BuildGraph.BuildNode node, string path)
        : base(sources, node)
    {
        Icon = Images.ImageIndex.Arduino;
        Extension = node.Graph as SketchBuildGraph;
        DisplayName = PathHelper.GetFileName(path);
    }
}
