using System.Collections.Generic;
using System.Linq;
using BuildTarget = BuildRequest3;

///<summary>Represents "Modules" folder inside custom kernel projects</summary>
internal class ModulesNode : ContainerNodeBase<ModuleReferenceNode>
{
	/// <summary>
	/// The folder is labelled "Modules" on construction, while GetDisplayName shows "In-tree
	/// Modules".
	/// </summary>
	public ModulesNode(KernelProject project, ModuleReferenceNode group) : base(project, "Modules", Icons.ImageIndex.Folder_Packages_Closed, Icons.ImageIndex.Folder_Packages_Open, group) {BaseFilePath = new ItemLocation("vkrnl://in_tree_modules");}
	protected override string GetName(ModuleReferenceNode group) { return "In-tree Modules"; }

	protected override IEnumerable<BuildTarget> LoadChildren(ModuleReferenceNode group)
	{
		// Modules are grouped with an empty base directory, so any path grouping works from each
		// module's own path; Owner may be null, in which case null is passed on.
		return GroupByPaths(Project.ModeSettings.GroupModulesByPaths, "", group.Source.Modules.Cast<BuildTarget>(), Owner?.Item, null);
	}
}
