/// <summary>
/// Where a path points: a file on this (Windows) machine, a remote file named by a URL
/// ("scheme://..."), or a path whose origin is not known.
/// </summary>
public enum PathKind
{
	Default,
	Local,
	Remote,
}
