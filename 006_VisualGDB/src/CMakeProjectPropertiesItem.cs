using System;
using System.IO;
using MeldeTia.Tools;
using CMakeIcons = ProjectHost;

/// <summary>
/// Node for one CMake subproject when the model has several; its children are the targets not
/// claimed by a virtual folder.
/// </summary>
class CMakeProjectPropertiesItem : SourceItemBase
{
    CMakeServerClient.Message.Reply.CodeModel.Project Project;

    public CMakeProjectPropertiesItem(CMakeProject instance, CMakeServerClient.Message.Reply.CodeModel.Project project) : base(instance, true)
    {
        Location = instance.GetRelativePathToFile(project.sourceDirectory);
        // A source directory outside the solution gives a null path, so the empty location is used
        // instead.
        if (Location.Path == null)
            Location = ItemLocation.Empty;

        MainText = project.name;
        IconCategory = ItemCategory.General;
        IconIndex = CMakeIcons.ImageIndex.CMake;
        PrimaryIconIndex = CMakeIcons.ImageIndex.CMake;
        Accepts(project);
    }

    public override bool Accepts(object data)
    {
        var project = data as CMakeServerClient.Message.Reply.CodeModel.Project;
        if (project == null)
            return false;

        Project = project;
        // Project is stored before this check, so a rejected project still replaces the one the
        // property page shows.
        if (!Location.HasPrefix(project.sourceDirectory))
            return false;

        // Relative target paths have to be computed before the targets are grouped by path.
        Project.ComputeRelativeTargetPaths();
        SetChildren(ConvertTargetsToObjectItems(Instance.ProjectItemSettings.GroupTargetsByPaths, Project.sourceDirectory, project.UnclaimedTargets, null, null));
        return true;
    }

    public override BrowseObjectBase GetBrowseObject()
    {
        return new ObjectDescriptor(new BrowseObject(this), Caption, "CMake Project Properties");
    }

    public class BrowseObject
    {
        readonly CMakeProjectPropertiesItem _Item;

        public BrowseObject(CMakeProjectPropertiesItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name => _Item.Caption;
        public string Type => "CMake Project";
        public string SourceDirectory => _Item.Project.sourceDirectory;
        public string BuildDirectory => _Item.Project.buildDirectory;
    }
}
