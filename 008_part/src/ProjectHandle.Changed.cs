/// <summary>
/// Telling the IDE that the add-in changed something the project file stores (its solution
/// configuration mapping), so that the project is saved with the solution.
/// </summary>
partial class ProjectHandle
{
    /// <summary>Marks the project as modified; a project that is no longer loaded throws.</summary>
    public void ProjectChanged()
    {
        var project = GetDteProject();
        if (!project.Saved)
            return;
        project.IsDirty = true;
    }
}
