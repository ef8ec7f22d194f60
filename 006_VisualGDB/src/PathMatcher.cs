/// <summary>
/// A DebugContext under the names the CMake project's header discovery uses: f is the folder,
/// d resolves a directory given relative to it, and b turns a found file into a child item node
/// rooted at the folder.
/// </summary>
public class PathMatcher : DebugContext
{
	public PathMatcher(string folderPath, ItemSortOrder sortOrder) : base(folderPath, sortOrder)
	{
	}

	/// <summary>The full path of a directory given relative to the folder (or already full).</summary>
	public string d(string directory) => Combine(directory);

	/// <summary>The child item node of a file given relative to the folder or as a full path.</summary>
	public new ChildItemNode b(string path) => GetChild(path);
}
