/// <summary>
/// What the properties window shows for a selected project tree node: the node's browse object,
/// the name and type name shown above the grid (for example "main.cpp" and "Source File
/// Properties"), and the extra property pages (Entries) that the project adds for the node.
/// </summary>
class ItemSet : BrowseObjectBase
{
	/// <summary>
	/// The object whose public properties the grid lists.
	/// </summary>
	public readonly object BrowseObject;
	public readonly string Name;
	public readonly string TypeName;

	/// <summary>
	/// Further pages, each a settings object shown under its category; null when there are none.
	/// </summary>
	public TypeBinding[] Entries;

	public ItemSet(object browseObject, string name, string typeName)
	{
		BrowseObject = browseObject;
		Name = name;
		TypeName = typeName;
	}
}
