/// <summary>
/// A file system that kernel releases are kept on (the local disk or a remote machine): how
/// paths are joined and made relative there.
/// </summary>
public interface IFileStore
{
	string JoinPath(string directory, string path);
	string GetRelativePath(string relativeTo, string relativePath);
}
