/// <summary>
/// One extra folder of properties that the project engine adds to a tree item's property bag
/// (PropertyBag2.AdditionalProperties): the folder's caption and the object whose public
/// properties it lists (build settings of a file, settings of a CMake project...).
/// </summary>
public class GUIFolderDescriptor
{
	/// <summary>The caption of the folder in the property window.</summary>
	public string Name;

	/// <summary>The object whose public properties the folder lists.</summary>
	public object BrowseObject;

	public GUIFolderDescriptor(string name, object browseObject)
	{
		Name = name;
		BrowseObject = browseObject;
	}

	public override string ToString() => Name;
}
