/// <summary>
/// A rename of a file listed relative to the project: its old and new relative paths. The default
/// value means nothing was renamed.
/// </summary>
public struct FileRename
{
	public string OldRelativePath;
	public string NewRelativePath;
}
