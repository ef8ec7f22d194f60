/// <summary>
/// One item reported by the sync helper on the target: its kind as a number, the path it is
/// about, and a numeric detail such as an error code.
/// </summary>
public struct FileSystemItem
{
    public int Type;
    public string Value;
    public int Data;
}
