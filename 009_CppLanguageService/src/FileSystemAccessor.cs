/// <summary>
/// The file system of a project that lives on another machine: it answers which source folders
/// exist under the given URLs. The language service caches its answers (remote include paths).
/// </summary>
public abstract class FileSystemAccessor
{
	/// <summary>
	/// The URL of the root the accessor serves (e.g. "ssh://host/"), which paths of this project
	/// start with.
	/// </summary>
	public abstract string RootUrl { get; }

	/// <summary>
	/// The folders found under the given URLs, with what each contains.
	/// </summary>
	public abstract SourceFolderInfo[] GetSourceFolders(string[] urls);

	// Short names under which some callers reach the members above.
	public string b_2() { return RootUrl; }
	public SourceFolderInfo[] g_2(string[] urls) { return GetSourceFolders(urls); }
}
