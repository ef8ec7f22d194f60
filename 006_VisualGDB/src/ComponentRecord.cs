using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The build graph of one ESP-IDF component: its name, the folder its sources are relative to,
/// the link node that builds the component library and the other nodes of the component, with the
/// files they produce.
/// </summary>
internal class ComponentRecord : BuildGraph.IBuildGraph
{
	/// <summary>The component's name (its folder name, e.g. "main").</summary>
	public string Name;

	/// <summary>The component's folder; its sources and component.mk are relative to it.</summary>
	public DebugContext Root;

	/// <summary>The node that builds the component library.</summary>
	public BuildGraph.BuildNode MainNode;

	public readonly List<BuildGraph.BuildNode> OtherNodes = new List<BuildGraph.BuildNode>();

	public ComponentRecord(string name, DebugContext root)
	{
		Name = name;
		Root = root;
	}

	/// <summary>Where the component's sources come from (its folder).</summary>
	public ComponentSource Source => new ComponentSource(Root?.FullPath);

	public DebugContext Context => Root;

	public DebugContext Toolchain => Root;

	/// <summary>The main node first, then the others.</summary>
	public BuildGraph.BuildNode[] Nodes => (MainNode == null ? OtherNodes : new[] { MainNode }.Concat(OtherNodes)).ToArray();

	/// <summary>The files the component's nodes produce.</summary>
	public ChildItemNode[] Outputs => Nodes.Select(n => n.Output).Where(o => o != null).ToArray();

	public BuildGraph.BuildNode FindNode(BuildGraph.GraphOptions options)
	{
		if (options == BuildGraph.GraphOptions.Default)
			return MainNode;
		return null;
	}

	public override string ToString() => Name;
}
