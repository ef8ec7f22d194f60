/*
 * Shows one CMake subproject as a tree node. It is keyed by its source directory, and its children
 * are rebuilt from the node's active targets. Refreshes are accepted only from a node with the
 * same source directory. The property page reads the stored node's source and build directories.
 */
using System;

internal class CMakeTargetItem2 : ProjectItemNode
{
	private ProjectModel.ProjectNode2 _ProjectNode;

	public CMakeTargetItem2(ProjectBase root, ProjectModel.ProjectNode2 node)
		: base(root, true)
	{
		ItemPath = root.GetFilePath(node.SourceDirectory);
		if (ItemPath.Path == null)
			ItemPath = FilePath.Invalid;
		ShortName = node.Name;
		Source = ItemCategory.Project;
		Metadata = ProjectHost.ImageIndex.CMake;
		ExpandedIconIndex = ProjectHost.ImageIndex.CMake;
		_ProjectNode = node;
		MatchesSource(node);
	}

	public override bool MatchesSource(object entry)
	{
		var node = entry as ProjectModel.ProjectNode2;
		if (node == null)
			return false;

		// The node is stored after the path check, so the property page shows the newest
		// directories of this subproject only.
		if (!ItemPath.IsSamePath(node.SourceDirectory))
			return false;
		_ProjectNode = node;

		// Paths are assigned before the targets become children, as the root node does for a
		// single project.
		_ProjectNode.AssignBuildPaths();
		UpdateChildren(BuildItems(Project.ViewSettings.GroupTargetsByPaths, _ProjectNode.SourceDirectory, node.ActiveTargets, null, null));
		return true;
	}

	public override BrowseObjectBase Validate()
	{
		return new ItemSet(new BrowseObject(this), Label, "CMake Project Properties");
	}

	public class BrowseObject
	{
		private CMakeTargetItem2 _Item;

		public BrowseObject(CMakeTargetItem2 sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name => _Item.Label;

		public string Type => "CMake Project";

		public string SourceDirectory => _Item._ProjectNode.SourceDirectory;

		public string BuildDirectory => _Item._ProjectNode.BuildDirectory;
	}
}
