using VisualGDB.Core.CMakeClient;

/// <summary>
/// A resource directory of a CMake target as header discovery found it: its definition in the
/// target's settings (Definition), the files found in it (Files) and the target it belongs to (Target). The tree
/// shows it as a ResourceDirectoryItem under the target.
/// </summary>
public class DiscoveredResourceDirectory : BuildRequest3
{
	public ResourceDirectoryReference Definition;
	public ChildItemNode[] Files;
	internal CMakeServerClient.Message.Reply.CodeModel.Target Target;

	public string UniqueID => "rdir://" + Target?.UniqueID + "/" + Definition?.RelativePath;

	public override string ToString() => Definition?.Name ?? "(resource directory)";
}
