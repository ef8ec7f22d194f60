/// <summary>
/// The properties-window page of a CMake tree node: an ItemSet (browse object, name and type name
/// shown above the grid) whose extra pages are settings objects, each shown with its icon.
/// </summary>
class ObjectDescriptor : ItemSet
{
	/// <summary>
	/// The settings pages shown under the node's own properties, in order; null when there are none.
	/// </summary>
	public SettingItem[] ChildSettingsObjects;

	public ObjectDescriptor(object browseObject, string name, string typeName)
		: base(browseObject, name, typeName)
	{
	}
}
