using VisualGDB.Core.CMakeClient;

/// <summary>
/// A resource directory of a CMake target as header discovery found it: its definition in the
/// target's settings (a), the files found in it (b) and the target it belongs to (c). The tree
/// shows it as a ResourceDirectoryItem under the target.
/// </summary>
public class FallbackHandler : BuildRequest3
{
	public ResourceDirectoryReference a;
	public ChildItemNode[] b;
	internal CMakeServerClient.Message.Reply.CodeModel.Target c;

	public string UniqueID => "rdir://" + c?.UniqueID + "/" + a?.RelativePath;

	public override string ToString() => a?.Name ?? "(resource directory)";
}
