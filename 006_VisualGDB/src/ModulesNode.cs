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
	public ModulesNode(KernelProject project, ModuleReferenceNode group) : base(project, "Modules", ProjectImageList.ImageIndex.Folder_Packages_Closed, ProjectImageList.ImageIndex.Folder_Packages_Open, group) {ItemPath = new FilePath("vkrnl://in_tree_modules");}
	protected override string GetName(ModuleReferenceNode group) { return "In-tree Modules"; }

	protected override IEnumerable<BuildTarget> LoadChildren(ModuleReferenceNode group)
	{
		// Modules are grouped with an empty base directory, so any path grouping works from each
		// module's own path; the kernel model that lists them owns the folders made.
		return BuildItems(Project.ModeSettings.GroupModulesByPaths, "", group.Source.Modules.Cast<BuildTarget>(), group.Source, null);
	}
}
