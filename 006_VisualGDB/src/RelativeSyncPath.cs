/// <summary>
/// A path inside a synchronized directory tree, relative to its root: segments joined with '/',
/// "" for the root. GetChild gives the path of a child, Text the path text.
/// </summary>
public struct RelativeSyncPath
{
	readonly string _Path;

	public RelativeSyncPath(string path)
	{
		_Path = (path ?? "").Trim('/');
	}

	public string Text => _Path ?? "";

	public RelativeSyncPath GetChild(string name) => new RelativeSyncPath(string.IsNullOrEmpty(Text) ? name : Text + "/" + name);

	public override string ToString() => Text;
}
