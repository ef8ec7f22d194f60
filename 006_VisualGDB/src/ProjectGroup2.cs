/// <summary>
/// Named group holding an array of FileStat items.
/// </summary>
public struct ProjectGroup2
{
    public string Name;
    public FileStat[] Items;
}
