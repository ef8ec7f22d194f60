/// <summary>
/// A file path together with where it points (see PathKind); used as the key of a loaded
/// file, so two values are equal when both parts are.
/// </summary>
public struct SourcedPath
{
	public readonly string Path;
	public readonly PathKind Origin;

	public SourcedPath(string path, PathKind origin)
	{
		Path = path;
		Origin = origin;
	}

	/// <summary>
	/// The origin is taken from the path: a URL is remote, anything else local.
	/// </summary>
	public SourcedPath(string path)
		: this(path, path != null && path.Contains("://") ? PathKind.Remote : PathKind.Local)
	{
	}

	public override string ToString()
	{
		return Path;
	}
}
