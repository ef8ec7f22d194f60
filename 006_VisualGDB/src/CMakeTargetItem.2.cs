/*
 * Shows one CMake target as a tree node. The constructor derives the node's location from the
 * target's working directory. LoadProjectData accepts a target only if that directory still
 * matches the location, and then rebuilds the children from the target's path groups.
 */
using System;

class CMakeTargetItem : ProjectItemBase
{
	ProjectModel.BuildTarget _Target;

	public CMakeTargetItem(ProjectBase engine, ProjectModel.BuildTarget target) : base(engine, true)
	{
		// The engine is cast to CMakeProject, so this item works only with that engine type.
		Location = ((CMakeProject)engine).CreateLocation(target.WorkingDirectory);
		// A location without a local path becomes default(FilePath), so later reloads fail the path
		// match below.
		if (Location.LocalPath == null)
			Location = default(FilePath);
		Display = target.Name;
		ItemKind = HierarchyItemKind.Project;
		ImageIndex = ProjectHost.ImageIndex.CMake;
		ExpandedImageIndex = ProjectHost.ImageIndex.CMake;
		LoadProjectData(target);
	}

	public override bool LoadProjectData(object data)
	{
		var target = data as ProjectModel.BuildTarget;
		if (target == null)
			return false;

		// _Target is stored before the path check, so the browse object shows the newest target
		// even when the load returns false.
		_Target = target;
		if (!Location.MatchesPath(target.WorkingDirectory))
			return false;

		_Target.EnsureInitiailzed();
		// Uses the same grouping as the single-target case of the project item, based on the
		// working and project directories.
		UpdateSubItems(GroupTargetsByPaths(_Engine.GlobalSettings.GroupTargetsByPaths, _Target.WorkingDirectory, target.ProjectDirectory, null, null));
		return true;
	}

	public override PropertyBag GetBrowseObject()
	{
		return new PropertyBag2(new BrowseObject(this), DisplayName, "CMake Project Properties");
	}

	public class BrowseObject
	{
		readonly CMakeTargetItem _Item;

		public BrowseObject(CMakeTargetItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name
		{
			get { return _Item.DisplayName; }
		}

		public string Type
		{
			get { return "CMake Project"; }
		}

		public string SourceDirectory
		{
			get { return _Item._Target.WorkingDirectory; }
		}

		public string BuildDirectory
		{
			get { return _Item._Target.BuildDirectory; }
		}
	}
}
