/// <summary>
/// Read-only project description: id, name, path, version, loaded state and description text.
/// </summary>
public interface IProjectInfo
{
    int Id { get; }
    string Name { get; }
    string Path { get; }
    string Version { get; }
    bool IsLoaded { get; }
    string Description { get; }
}
