/// <summary>
/// A path inside a synchronized directory tree, relative to its root: segments joined with '/',
/// "" for the root. c gives the path of a child, d the path text.
/// </summary>
public struct ud
{
	readonly string _Path;

	public ud(string path)
	{
		_Path = (path ?? "").Trim('/');
	}

	public string d => _Path ?? "";

	public ud c(string name) => new ud(string.IsNullOrEmpty(d) ? name : d + "/" + name);

	public override string ToString() => d;
}
