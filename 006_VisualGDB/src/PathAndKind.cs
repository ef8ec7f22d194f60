/// <summary>
/// Pairs a path with the remote operation kind to apply to it, both fixed when the struct is
/// created.
/// </summary>
public struct PathAndKind
{
    public readonly string Path;
    public readonly FileOperationRunner.RemoteOperation Kind;
    public PathAndKind(string path, FileOperationRunner.RemoteOperation kind)
    {
        Path = path;
        Kind = kind;
    }
}
