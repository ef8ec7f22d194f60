using System;
using System.Drawing;

/// <summary>
/// A terminal asks its window to show a popup list at the caret: where (screen position of the
/// caret line and the line height, so the list can open below or above it), what (items, or a
/// status text while they load) and under which title and icon. The window answers by setting
/// Picker, through which the terminal then fills and filters the list.
/// </summary>
public class PopupRequest : EventArgs
{
	public Point ScreenPosition;
	public float LineHeight;
	public PopupItem[] Items;
	public string StatusText;
	public string Title;
	public VirtualTerminalPopupIcon Icon;

	/// <summary>Set by the handler that shows the popup; null when none was shown.</summary>
	public IItemPicker Picker;

	public Point PointOnScreen
	{
		get => ScreenPosition;
		set => ScreenPosition = value;
	}

	public PopupItem[] AllEntries
	{
		get => Items;
		set => Items = value;
	}

	/// <summary>The text shown while the list has no items.</summary>
	public string NoItemsHint
	{
		get => StatusText;
		set => StatusText = value;
	}

	public IItemPicker Callback
	{
		get => Picker;
		set => Picker = value;
	}
}
