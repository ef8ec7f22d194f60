using VisualGDB.Core.CMakeClient;

/// <summary>
/// A resource directory of a CMake target as the header discovery found it: its definition (a),
/// the files found in it (b) and the directories that were scanned (c).
/// </summary>
public class FallbackHandler
{
	public ResourceDirectoryReference a;
	public ComponentSource[] b;
	public string[] c;

	public string UniqueID => "resdir:" + a?.Name + ":" + a?.RelativePath;

	public override string ToString() => a?.Name ?? "(resource directory)";
}
