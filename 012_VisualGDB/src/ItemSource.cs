/// <summary>
/// The source of a dynamic menu's items: the menu asks it for the current items when the IDE
/// queries the menu's commands.
/// </summary>
internal interface ItemSource
{
	MenuItemModel[] Items { get; }
}
