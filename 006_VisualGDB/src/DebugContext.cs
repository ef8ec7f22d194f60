using MeldeTia.Tools;

/// <summary>
/// A folder that file paths of a project, a build log or a code model are resolved against: it
/// turns relative paths into full ones, full ones back into relative ones, and paths into the
/// tree's child item nodes rooted here. Node classes written against other versions of the tree
/// name the same calls differently (g, GetItem, CreateItem, Resolve...), hence the aliases.
/// </summary>
public class DebugContext
{
	/// <summary>The folder paths are resolved against.</summary>
	public readonly string FolderPath;

	/// <summary>How the items made here sort among their siblings.</summary>
	public readonly ItemSortOrder SortOrder;

	public DebugContext(string folderPath, ItemSortOrder sortOrder)
	{
		FolderPath = folderPath;
		SortOrder = sortOrder;
	}

	public string FullPath => FolderPath;

	/// <summary>
	/// The full path of <paramref name="path"/>: a rooted path stays as it is, a relative one is
	/// taken from the folder. Null stays null.
	/// </summary>
	public string Combine(string path)
	{
		if (path == null)
			return null;
		if (string.IsNullOrEmpty(FolderPath))
			return PathUtils.NormalizePath(path);
		return PathUtils.ResolveAgainstDirectory(FolderPath, path, FolderPath.IndexOf('\\') < 0);
	}

	public string FindRelative(string path) => Combine(path);

	/// <summary>
	/// <paramref name="path"/> as seen from the folder (with ".." for levels above it); a path on
	/// another drive or root stays absolute, and a relative path is returned as it is.
	/// </summary>
	public string GetRelativePath(string path)
	{
		if (path == null)
			return null;
		return PathUtils.GetRelativePath(FolderPath, path, FolderPath == null || FolderPath.IndexOf('\\') < 0);
	}

	/// <summary>
	/// The child item node for <paramref name="path"/>, given relative to the folder or as a full
	/// path (kept relative when it lies inside the folder).
	/// </summary>
	public ChildItemNode GetChild(string path)
	{
		if (path == null)
			return null;
		return new ChildItemNode(this, GetRelativePath(path));
	}

	public ChildItemNode GetItem(string path) => GetChild(path);
	public ChildItemNode CreateItem(string path) => GetChild(path);
	public ChildItemNode GetChildItem(string path) => GetChild(path);
	public ChildItemNode Create(string path) => GetChild(path);
	public ChildItemNode CreateChild(string path) => GetChild(path);
	public ChildItemNode GetOrCreate(string path) => GetChild(path);
	public ChildItemNode Resolve(string path) => GetChild(path);

	public override string ToString() => FolderPath;
}
