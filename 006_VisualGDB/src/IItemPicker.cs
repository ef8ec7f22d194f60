/*
 * A popup item list: give it items and a filter, forward key events, show errors, and read or
 * receive the selected item with its keys.
 */
using System;
using System.Windows.Forms;

public interface IItemPicker
{
	void Close();
	void SetFilter(string filter);
	bool TryHandleKeyEvent(KeyEventArgs e);
	void DisplayException(Exception ex);
	void SetItemList(PopupItem[] items);
	PopupItem GetSelectedItem(bool allowDefault);
	event Action<PopupItem, Keys> ItemSelected;
	bool IsOpen { get; }
}
