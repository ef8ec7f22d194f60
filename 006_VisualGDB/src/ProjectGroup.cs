/// <summary>
/// Pairs a root file operation with an array of child operations.
/// </summary>
public struct ProjectGroup {
    public FileOperation Root;
    public FileOperation[] Children;
}
