/// <summary>
/// A source file of a project item, given as the build reported it: a full path, or a path
/// relative to the item's base directory. GetPath resolves it against the folder of the matcher
/// the tree node uses.
/// </summary>
internal class SourceFilePath
{
	/// <summary>The path as reported; relative paths are taken from the item's base directory.</summary>
	public readonly string Path;

	public SourceFilePath(string path)
	{
		Path = path;
	}

	/// <summary>The full path of the file, with relative paths taken from the matcher's folder.</summary>
	public string GetPath(PathMatcher matcher) => matcher == null ? Path : matcher.Combine(Path);

	public override string ToString() => Path;
}
