/// <summary>
/// The usual property bag of a tree node: a browse object with a name and caption, plus the
/// property folders the project engine adds for the item (build settings, file properties).
/// </summary>
public class PropertyBag2 : PropertyBag
{
	readonly object _BrowseObject;
	readonly string _Name;
	readonly string _Caption;

	/// <summary>Extra property folders shown after the browse object's own properties; may be null.</summary>
	public GUIFolderDescriptor[] AdditionalProperties;

	public PropertyBag2(object browseObject, string name, string caption)
	{
		_BrowseObject = browseObject;
		_Name = name;
		_Caption = caption;
	}

	public override object BrowseObject => _BrowseObject;
	public override string Name => _Name;
	public override string Caption => _Caption;
}
