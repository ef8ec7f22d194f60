/// <summary>
/// The file system that kernel release and build code work on (the local disk, or a cache
/// folder): paths are joined and made relative by its own rules.
/// </summary>
public interface IFileStore
{
	bool Exists(string path);

	string JoinPath(string directory, string path);

	/// <summary>
	/// The path of relativePath as seen from the directory relativeTo.
	/// </summary>
	string GetRelativePath(string relativeTo, string relativePath);
}
