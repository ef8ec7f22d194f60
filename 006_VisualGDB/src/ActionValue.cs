/// <summary>
/// Commands that project tree nodes take from their context menus besides the IDE's command table:
/// import the files of a folder into a target, show the item's properties, reload the node.
/// </summary>
internal enum ActionValue
{
	FolderImport,
	Properties,
	Refresh,
}
