/// <summary>
/// Pairs the selected project with a target that serves as its configuration.
/// </summary>
class ProjectSelection : IItemExpandable
{
    public ProjectModel.BuildTarget Project;
    public ProjectModel.BuildTarget Configuration;
}
