/// <summary>
/// Host state for a build target; Attach records it and maps enabled to Enabled or Disabled, and
/// the mode stays Unknown before Attach runs.
/// </summary>
class ProjectState3 : ProjectModel.TargetHost
{
    public ProjectModel.BuildTarget Project;
    public ProjectMode Mode;
    public bool IsLoaded;
    public bool IsDirty;

    internal void Attach(ProjectModel.BuildTarget project, bool enabled)
    {
        Project = project;
        if (enabled)
            Mode = ProjectMode.Enabled;
        else
            Mode = ProjectMode.Disabled;
    }

    public enum ProjectMode
    {
        Unknown,
        Enabled,
        Disabled
    }
}
