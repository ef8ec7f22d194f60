/// <summary>
/// True only for targets whose Host is an Enabled ProjectState3.
/// </summary>
static class ProjectExtensions
{
    public static bool IsExternalProject(this ProjectModel.BuildTarget project)
    {
        return (project.Host as ProjectState3)?.Mode == ProjectState3.ProjectMode.Enabled;
    }
}
