using System.Collections.Generic;

/// <summary>
/// Creates, finds, opens and validates project configurations by path. When Open is called without
/// an argument, its path is null.
/// </summary>
public interface IProjectService
{
    IProjectConfiguration Create(string path, string name, MSBuildSystemOptions options);
    void SetProperties(string path, Dictionary<string, bool> properties);
    IProjectConfiguration Find(string path);
    bool IsValid(string path, IEnumerable<string> items);
    void Open(string path = null);
}
