/// <summary>
/// Tree node for one CMake subproject: its path comes from the project's source directory, or the
/// null path if that cannot be mapped, and its label is the project name. Loading groups the
/// project's unclaimed targets by path under the source directory. LoadProject returns false for
/// non-Project content or a source directory that does not match the node's path. The browse object
/// shows name, source and build directories.
/// </summary>
class CMakeSubproject : FileItemBase
{
	CMakeServerClient.Message.Reply.CodeModel.Project _Project;

	public CMakeSubproject(ProjectBase sps, CMakeServerClient.Message.Reply.CodeModel.Project project) :
		base(sps, true)
	{
		_FilePath = sps.ToProjectPath(project.sourceDirectory);
		if (_FilePath.RawPath == null)
			_FilePath = ProjectPath.Null;

		_Name = project.name;
		Context = CMakePropertyPageContexts.CMakeProjectProperties;
		NodeImageIndex = ImageIndex.CMake;
		ExpandedImageIndex = ImageIndex.CMake;
		LoadProject(project);
	}

	public override bool LoadProject(object content)
	{
		var project = content as CMakeServerClient.Message.Reply.CodeModel.Project;
		if (project == null)
			return false;

		_Project = project;
		// _Project is already replaced when this check fails, but the subitems stay unchanged.
		if (!_FilePath.Matches(project.sourceDirectory))
			return false;

		_Project.ComputeRelativeTargetPaths();
		SetSubitems(GroupTargetsRecursively(_Sps.CMakeProjectHierarchy.GroupTargetsByPaths, _Project.sourceDirectory, project.UnclaimedTargets, null, null));
		return true;
	}

	/// <summary>
	/// This method is called to get the data for properties in the browse properties window.
	/// </summary>
	/// <returns>An object that has properties that are shown in the browse properties window.</returns>
	public override PropertyBag CreateProperties()
	{
		return new PropertyBag2(new BrowseObject(this), Name, "CMake Project Properties");
	}

	public class BrowseObject
	{
		CMakeSubproject _Item;

		public BrowseObject(CMakeSubproject sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name => _Item.Name;

		public string Type => "CMake Project";

		public string SourceDirectory => _Item._Project.sourceDirectory;

		public string BuildDirectory => _Item._Project.buildDirectory;
	}
}
