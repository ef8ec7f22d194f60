/// <summary>
/// Where a project document lives: nowhere yet, on the local disk, or on a remote machine (its path
/// is then a URL that has to be downloaded to be opened).
/// </summary>
public enum DocumentKind
{
	None,
	Local,
	Remote,
}
