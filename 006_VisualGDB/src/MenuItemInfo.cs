using System;

/// <summary>
/// One entry of a dynamic menu that a project item fills in (e.g. the list of startup targets):
/// its text, whether it is checked, and what choosing it does.
/// </summary>
public class MenuItemInfo
{
	public readonly string Text;
	public readonly bool IsChecked;
	readonly Action _OnSelected;

	public MenuItemInfo(string text, bool isChecked, Action onSelected)
	{
		Text = text;
		IsChecked = isChecked;
		_OnSelected = onSelected;
	}

	/// <summary>Runs the entry's action; an entry without one does nothing when chosen.</summary>
	public void Select() => _OnSelected?.Invoke();

	public override string ToString() => Text;
}
