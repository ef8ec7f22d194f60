/// <summary>
/// What a project tree node shows in the IDE's property window: an object whose public
/// properties are listed, under the node's name and a caption naming the kind of item.
/// </summary>
public abstract class PropertyBag
{
	/// <summary>The object whose public properties are listed.</summary>
	public abstract object BrowseObject { get; }

	/// <summary>Name of the selected item, shown in the window's selector.</summary>
	public abstract string Name { get; }

	/// <summary>Kind of the item, e.g. "Folder Properties".</summary>
	public abstract string Caption { get; }

	public override string ToString() => Name + " (" + Caption + ")";
}
