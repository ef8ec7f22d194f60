/*
 * Turns each backend tree item into its view node by testing the item's runtime type in a fixed
 * order. The explicit interface method forwards to the virtual CreateView, so a subclass can
 * change the mapping for every build request. An item type with no matching case produces null.
 */
using VisualGDB.Backend.AdvancedProjectHelpers;
using static VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder;

internal class ItemViewFactory : IProjectBuilder<ProjectBase>
{
	/// <summary>
	/// The tree asks its item factory to build the node of each child; this factory's views are
	/// those nodes.
	/// </summary>
	IProjectNode2 IProjectBuilder<ProjectBase>.Build(ProjectBase project, BuildRequest3 request) => CreateView(project, request);

	/// <summary>
	/// Cases are tested from top to bottom and the first match wins, so a more specific type must
	/// sit above any base type or interface it also satisfies.
	/// </summary>
	public virtual IProjectNode2 CreateView(ProjectBase defaults, BuildRequest3 item)
	{
		switch (item)
		{
			// The file, filter-category, folder-group and backend-object views also receive this
			// factory; the other views do not.
			case SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode vf: return new CMakeSourceFileItem(defaults, vf, this);
			case SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode tb: return new SearchFolderNode(defaults, tb, this);
			case SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FolderGroupNode tm: return new DependencyGroupNode(defaults, tm, this);
			case ProjectModel.ProjectNode2 projectNode: return new CMakeTargetItem2(defaults, projectNode);
			case ProjectModel.BuildTarget f: return new CMakeTargetItem(defaults, f, false);
			case ProjectModel.ReferenceList2 b1: return new ReferencesNode(defaults, b1);
			case ProjectModel.TargetReference a2: return new TargetReferenceNode(defaults, a2);
			case ProjectModel.OutputList c1: return new AdditionalOutputsNode(defaults, c1);
			case ProjectModel.OutputArtifact n1: return new SourceFileNode(defaults, n1);
			// An item implementing IItemBase stops here, even if it is also one of the types
			// tested in later cases.
			case IItemBase itemBase: return new SourceFolderNode(defaults, itemBase);
			case BuildFileSet fileSet: return new CMakeFilesNode(defaults, fileSet);
			case SourceFileItem.VirtualFolder folder: return new SourceFileItem(defaults, folder);
			case SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode k1: return new ProjectFolderNode(defaults, k1);
			case BackendObject<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget> backendObject: return new VirtualFolderNode(defaults, backendObject, this);
			case ProjectModel.ResourceDirectory q92: return new ResourceDirectoryNode(defaults, q92);
			case PendingItem pending: return new LoadingPackageNode(defaults, pending);
			// Unknown item types yield null rather than an exception.
			default: return null;
		}
	}
}
