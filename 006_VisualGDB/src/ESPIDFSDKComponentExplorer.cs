/*
 * Builds the nodes of an ESP-IDF component tree. A ComponentTreeNode wraps a build node whose
 * graph is a DebugSymbolInfo, and it nests another folder node when SecondaryRegion is set. It
 * also produces ComponentNode children from RegionArray, optionally filtered by installation
 * state. Each ComponentNode takes its name from a ComponentRecord graph and checks installation
 * against the group's IDF checkout. LoadingComponentNode is a placeholder for a pending item.
 */
using MeldeTia.Tools;
using System.Linq;

class ComponentTreeNode : BuildTargetNode
{
	readonly TargetGroup _Group;
	public readonly DebugSymbolInfo GroupData;
	public readonly ComponentTreeNode ChildGroup;

	public BuildGraph.BuildNode Node => base.Target;

	public static ComponentTreeNode Create(TargetGroup group, BuildGraph.BuildNode node, bool isSecondary = false)
	{
		return new ComponentTreeNode(group, node, isSecondary);
	}

	public ComponentTreeNode(TargetGroup group, BuildGraph.BuildNode node, bool isSecondary) : base(group, node)
	{
		_Group = group;
		// The graph must be a DebugSymbolInfo: otherwise the `as` cast yields null and the
		// SecondaryRegion check below throws.
		GroupData = Node.Graph as DebugSymbolInfo;
		Icon = isSecondary ? Images.ImageIndex.Folder_Normal_Closed : Images.ImageIndex.Folder_Packages_Closed;
		// The nested node repeats this check, so a chain of secondary regions becomes a chain of
		// nested folder nodes.
		if (GroupData.SecondaryRegion != null)
			ChildGroup = Create(_Group, GroupData.SecondaryRegion, true);
	}

	public BuildRequest3[] GetChildren(bool? installed)
	{
		// Skips the main region and any region whose Overrides marks it hidden; a null Overrides
		// counts as visible because `?.IsHidden != true` is then true.
		ComponentNode[] components = GroupData.RegionArray.EnsureNotNull()
			.Where(n => n != GroupData.MainRegion && n.Overrides?.IsHidden != true)
			.Select(n => new ComponentNode(n, _Group))
			.ToArray();

		// A null argument returns every visible component, while true or false keeps only
		// installed or only not-installed ones.
		if (installed.HasValue)
			components = components.Where(c => c.IsInstalled() == installed.Value).ToArray();

		return components;
	}
}

class ComponentNode : BuildTargetNode
{
	public readonly ComponentRecord Package;
	readonly TargetGroup _Group;

	public ComponentNode(BuildGraph.BuildNode node, TargetGroup group) : base(group, node)
	{
		_Group = group;
		Icon = Images.ImageIndex.Package;
		if (node.Graph is ComponentRecord record)
		{
			Package = record;
			DisplayName = record.Name;
		}
	}

	public bool IsInstalled()
	{
		// Package is set only when the graph is a ComponentRecord, so this throws for other nodes;
		// a group that is not an IdfTargetGroup passes a null checkout.
		return Package.Source.GetVersion("").IsInstalledIn((_Group as IdfTargetGroup)?.Checkout);
	}
}

class LoadingComponentNode : ProjectNodeBase
{
	public LoadingComponentNode(ConfiguredProject project, PendingItem item) : base(project, false)
	{
		ItemPath = new FilePath(item.UniqueID);
		ShortName = item.Key + " (loading...)";
		Metadata = Images.ImageIndex.Package;
	}

	public override bool MatchesSource(object item)
	{
		return false;
	}
}
