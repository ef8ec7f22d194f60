/*
 * Represents one CodeModel.Project as a tree node whose children are that project's unclaimed
 * targets, grouped by path when the settings ask for it. FullPath comes from the project's virtual
 * path for its source directory, falling back to NodeIdentifier.Empty when there is none.
 * LoadModel accepts a project only when its source directory matches that path. BrowseObject shows
 * the project's name, source directory and build directory.
 */
using static CMakeServerClient.Message.Reply;

class CMakeProjectItem : BaseProjectItem
{
    CodeModel.Project _project;

    public CMakeProjectItem(CMakeProject owner, CodeModel.Project project) : base(owner, true)
    {
        FullPath = owner.GetVirtualPath(project.sourceDirectory);
        if (FullPath.Value == null)
            FullPath = NodeIdentifier.Empty;
        _DisplayName = project.name;
        Category = ItemCategory.Project;
        _ImageIndex = ProjectHost.ImageIndex.CMake;
        ProjectImageResourceName = ProjectHost.ImageIndex.CMake;
        LoadModel(project);
    }

    public override bool LoadModel(object source)
    {
        var project = source as CodeModel.Project;
        if (project == null)
            return false;

        // The project is stored before the path check, so a mismatched reload still replaces what
        // BrowseObject shows, even though the children are left unchanged.
        _project = project;
        if (!FullPath.IsEqualTo(project.sourceDirectory))
            return false;

        // Relative target paths are computed before the target list is transformed, because the
        // grouping is relative to sourceDirectory.
        _project.ComputeRelativeTargetPaths();
        var items = TransformTargetList(Project.ProjectItemSettings.GroupTargetsByPaths,
            _project.sourceDirectory,
            project.UnclaimedTargets,
            null, null);
        UpdateGeneratedTargetList(items);
        return true;
    }

    public override PropertyBag CreateProperties()
    {
        return new CodeModelItemBrowseObject(new BrowseObject(this), VisibleObjectName, "CMake Project Properties");
    }

    public class BrowseObject
    {
        readonly CMakeProjectItem _Item;

        public BrowseObject(CMakeProjectItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name => _Item.VisibleObjectName;
        public string Type => "CMake Project";
        public string SourceDirectory => _Item._project.sourceDirectory;
        public string BuildDirectory => _Item._project.buildDirectory;
    }
}
