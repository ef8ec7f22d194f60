using System.Drawing;

/// <summary>
/// One page of the property pages of a project or target: the settings object, the icon shown
/// beside the page and, optionally, a name that replaces the settings object's own.
/// </summary>
public class SettingItem
{
	public SettingsPageBase Settings;
	public Image Image;
	public string Name;

	public override string ToString() => Name ?? Settings?.GetType().Name;
}
