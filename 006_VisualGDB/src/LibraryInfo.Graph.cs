/// <summary>
/// A library's graph as the build graph of a sketch sees it: its headers are its outputs, and it
/// has no nodes, node lookup or toolchain of its own.
/// </summary>
public partial class LibraryInfo : BuildGraph.IBuildGraph
{
	ChildItemNode[] BuildGraph.IBuildGraph.Outputs => Outputs;

	BuildGraph.BuildNode[] BuildGraph.IBuildGraph.Nodes => null;

	DebugContext BuildGraph.IBuildGraph.Toolchain => null;

	BuildGraph.BuildNode BuildGraph.IBuildGraph.FindNode(BuildGraph.GraphOptions options) => null;
}
