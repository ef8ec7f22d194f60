/// <summary>
/// Pairs the selected project with a target that serves as its configuration.
/// </summary>
class ProjectSelection : IItemExpandable
{
    public ProjectModel.BuildTarget Project;
    public ProjectModel.BuildTarget Configuration;
    /// <summary>The tree node that shows the image's source folder (null until the folder is known).</summary>
    public SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode b;
}
