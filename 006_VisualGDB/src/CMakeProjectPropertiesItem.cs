/*
 * Tree node for one CMake project from the code model, listing that project's unclaimed targets
 * grouped by path under its source directory.
 */
using System;
using System.IO;
using MeldeTia.Tools;
using CMakeIcons = ProjectHost;

class CMakeProjectPropertiesItem : SourceItemBase
{
    /// <summary>
    /// Holds the code model project. base.Project still refers to the owning CMakeProject.
    /// </summary>
    CMakeServerClient.Message.Reply.CodeModel.Project Project;

    public CMakeProjectPropertiesItem(CMakeProject instance, CMakeServerClient.Message.Reply.CodeModel.Project project) : base(instance, true)
    {
        ItemPath = instance.GetFilePath(project.sourceDirectory);
        // If the source directory cannot be resolved, the node falls back to an empty FilePath.
        if (ItemPath.Path == null)
            ItemPath = default(FilePath);

        ShortName = project.name;
        Source = ItemCategory.General;
        Metadata = CMakeIcons.ImageIndex.CMake;
        ExpandedIconIndex = CMakeIcons.ImageIndex.CMake;
        MatchesSource(project);
    }

    public override bool MatchesSource(object data)
    {
        var project = data as CMakeServerClient.Message.Reply.CodeModel.Project;
        if (project == null)
            return false;

        // The field is updated before the path check, so a rejected project still replaces the
        // stored one.
        Project = project;
        // Data is accepted only when the project's source directory lies under this node's path;
        // otherwise the children are left unchanged.
        if (!ItemPath.IsParentOf(base.Project.GetFilePath(project.sourceDirectory)))
            return false;

        Project.ComputeRelativeTargetPaths();
        UpdateChildren(BuildItems(base.Project.ProjectItemSettings.GroupTargetsByPaths, Project.sourceDirectory, project.UnclaimedTargets, null, null));
        return true;
    }

    public override BrowseObjectBase Validate()
    {
        return new ObjectDescriptor(new BrowseObject(this), Label, "CMake Project Properties");
    }

    public class BrowseObject
    {
        readonly CMakeProjectPropertiesItem _Item;

        public BrowseObject(CMakeProjectPropertiesItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name => _Item.Label;
        public string Type => "CMake Project";
        public string SourceDirectory => _Item.Project.sourceDirectory;
        public string BuildDirectory => _Item.Project.buildDirectory;
    }
}
