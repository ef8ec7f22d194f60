/// <summary>
/// Pairs a name and optional path with a build target; Name is the UniqueID, and an empty Path
/// makes HasPath false.
/// </summary>
class ProjectReference : BuildRequest3
{
    public string Name;
    public string Path;
    public readonly ProjectModel.BuildTarget Project;

    public ProjectReference(string name, string path, ProjectModel.BuildTarget project)
    {
        Name = name;
        Path = path;
        Project = project;
    }

    public bool HasPath => !string.IsNullOrEmpty(Path);

    public string UniqueID => Name;
}
