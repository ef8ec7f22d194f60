/// <summary>
/// Project-level actions that tree nodes take from their context menus besides the CommandId
/// commands: import a folder of existing sources, refresh the node, open the project properties.
/// </summary>
internal enum ActionValue
{
	FolderImport,
	Refresh,
	Properties,
}
