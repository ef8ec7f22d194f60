/// <summary>
/// The standard commands a project tree node may answer besides its own command set: show the
/// node's properties, refresh the project, import a folder into a target.
/// </summary>
public enum ActionValue
{
	Properties,
	Refresh,
	FolderImport,
}
