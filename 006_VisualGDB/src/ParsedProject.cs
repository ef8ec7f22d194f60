/// <summary>
/// Record of a parsed project: name, path, a count, tags and items, where each item carries a path,
/// name, label and level.
/// </summary>
public struct ParsedProject
{
    public string Name;
    public string Path;
    public int Count;
    public ParsedProject.ParsedItem[] Items;
    public string[] Tags;

    public struct ParsedItem
    {
        public string Path;
        public string Name;
        public string Label;
        public int Level;
    }
}
