/// <summary>
/// One page of a property dialog: the object whose settings the page edits and the page's title.
/// </summary>
public class NamedPropertyPage
{
	public readonly object SettingsObject;
	public readonly string Name;

	public NamedPropertyPage(object settingsObject, string name)
	{
		SettingsObject = settingsObject;
		Name = name;
	}

	public override string ToString() => Name;
}
