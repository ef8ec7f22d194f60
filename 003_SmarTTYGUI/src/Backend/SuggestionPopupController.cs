/*
 * Drives a suggestion popup. It keeps the full list from a PopupRequest and filters it by
 * case-insensitive substring whenever the filter or list changes. It then preselects the first
 * item whose text starts with the filter, compared case-sensitively. Keys go through
 * TryHandleKeyEvent only while the popup is open. A choice reaches ItemSelected either by
 * Tab/Return or by selecting the item that was pressed with the mouse. NoItemsHint explains an
 * empty list, preferring an exception message, then a loading hint, then a no-match text.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;

using VisualTTY;


namespace SmarTTY.GUI.Backend
{
	internal class SuggestionPopupController : INotifyPropertyChanged, IItemPicker
	{
		/// <summary>
		/// Null until a list arrives or after an error; filtering then treats it as empty.
		/// </summary>
		PopupItem[] AllEntries;

		MainWindowController _Controller;
		PopupRequest _Args;
		Popup _VirtualTerminalPopup;

		Item _SelectedItem;
		string _Filter;
		int _SelectedIndex;
		/// <summary>
		/// Item under the last mouse press; selecting this same item commits it.
		/// </summary>
		Item _MouseDownItem;

		Exception _Exception;


		public bool IsDarkTheme
		{
			get { return _Controller.Settings.Theme == SmarTTYTheme.Dark; }
		}


		public SuggestionPopupController(MainWindowController mainWindowController, PopupRequest e, Popup popup)
		{
			AllEntries = e.AllEntries;
			_Controller = mainWindowController;
			_Args = e;

			_VirtualTerminalPopup = popup;
			// The Closed handler clears this, so key handling stops once the popup closes.
			IsOpen = true;
			popup.Closed += (s, e2) => IsOpen = false;

			UpdateFilteredItems();
		}


		public string NoItemsHint
		{
			get
			{
				if ((Items?.Length ?? 0) == 0)
				{
					if (_Exception != null)
						return _Exception.Message;

					if (AllEntries == null)
						return _Args.NoItemsHint ?? "Loading...";

					return "No suggestions matching '" + _Filter + "' found";
				}

				return null;
			}
		}


		public string Title => _Args.Title;

		public VirtualTerminalPopupIcon Icon => _Args.Icon;


		public void OnItemMouseDown(Item item)
		{
			_MouseDownItem = item;
		}


		public Item SelectedItem
		{
			get { return _SelectedItem; }
			set
			{
				_SelectedItem = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));

				// Keyboard selection changes don't commit. Only a selection equal to the
				// mouse-pressed item fires ItemSelected, with Keys.None.
				if (value != null && value == _MouseDownItem)
					ItemSelected?.Invoke(value.Entry, Keys.None);
			}
		}


		public int SelectedIndex
		{
			get { return _SelectedIndex; }
			set
			{
				_SelectedIndex = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedIndex)));
			}
		}


		public Item[] Items { get; private set; }
		public bool IsOpen { get; private set; }


		public event PropertyChangedEventHandler PropertyChanged;
		public event Action<PopupItem, Keys> ItemSelected;


		Point PointToRelative(double x, double y)
		{
			return _Controller.PointFromScreen(new Point(x, y));
		}


		internal CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset)
		{
			// Two candidate placements in screen-derived coordinates relative to the controller:
			// first just above the anchor (Y minus popup height), then just below the text line (Y
			// plus LineHeight).
			return new[]
				{
					new CustomPopupPlacement(PointToRelative(_Args.PointOnScreen.X, _Args.PointOnScreen.Y - popupSize.Height), PopupPrimaryAxis.Vertical),
					new CustomPopupPlacement(PointToRelative(_Args.PointOnScreen.X, _Args.PointOnScreen.Y + _Args.LineHeight), PopupPrimaryAxis.Vertical),
				};
		}


		public void UpdateFilteredItems()
		{
			var filter = _Filter;
			Items = (AllEntries ?? new PopupItem[0])
				.Where(e =>
				{
					// A null or empty filter keeps every entry. Otherwise the match may sit
					// anywhere and ignores case, so filter "ab" keeps both "Tab" and "ABC".
					return string.IsNullOrEmpty(filter) || e.Text.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1;
				})
				.Select(e => MakeItem(e, filter))
				.ToArray();

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Items)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoItemsHint)));

			UpdateIndex();
		}


		private Item MakeItem(PopupItem e, string filter)
		{
			return new Item
			{
				Entry = e,
			};
		}


		public void SetFilter(string filter)
		{
			_Filter = filter;

			UpdateFilteredItems();

			UpdateIndex();
		}


		private void UpdateIndex()
		{
			if (Items.Length == 0)
			{
				SelectedIndex = -1;
				return;
			}

			// Example: filter "lo" over "ls", "log", "lock" gives index 1. If no text starts with
			// the filter, the index stays -1 although substring matches remain listed.
			int index = -1;
			for (int i = 0; i < Items.Length; i++)
			{
				if (Items[i].Text.StartsWith(_Filter ?? ""))
				{
					index = i;
					break;
				}
			}

			SelectedIndex = index;
		}


		public void Close()
		{
			_VirtualTerminalPopup.IsOpen = false;
		}


		public bool TryHandleKeyEvent(KeyEventArgs e)
		{
			if (!IsOpen)
				return false;

			switch (e.KeyCode)
			{
				case Keys.Up:
					// Up and Down clamp at the list ends and are consumed while open, even when
					// the list is empty.
					if (SelectedIndex > 0)
						--SelectedIndex;
					return true;

				case Keys.Down:
					if (SelectedIndex < Items.Length - 1)
						++SelectedIndex;
					return true;

				case Keys.Tab:
				case Keys.Return:
					// Without a selection the key is reported unhandled and passes on.
					if (SelectedItem != null)
					{
						ItemSelected?.Invoke(SelectedItem.Entry, e.KeyCode);
						return true;
					}
					break;
			}

			return false;
		}


		public void DisplayException(Exception ex)
		{
			_Exception = ex;
			// Clearing the list empties Items, so NoItemsHint shows the exception message.
			AllEntries = null;

			UpdateFilteredItems();

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoItemsHint)));
		}


		public void SetItemList(PopupItem[] items)
		{
			AllEntries = items;
			UpdateFilteredItems();
		}


		public PopupItem GetSelectedItem(bool onlyIfPrefixMatch)
		{
			var item = SelectedItem;
			if (item == null)
				return default(PopupItem);

			if (onlyIfPrefixMatch)
				if (string.IsNullOrEmpty(_Filter) || !item.Entry.Text.StartsWith(_Filter))
					return default(PopupItem);

			return item.Entry;
		}


		/// <summary>
		/// Row view model reading its texts and icon from the wrapped PopupItem.
		/// </summary>
		public class Item
		{
			internal PopupItem Entry;

			public VirtualTerminalPopupItemIcon Icon => Entry.ItemIcon;
			public string Text => Entry.Text;
			public string ExtraText => Entry.ExtraText;

			public ShortcutButtonIcon ShortcutIcon
			{
				get
				{
					// Directories get Go and files get Open; entries without file info get no
					// shortcut button or tip.
					if (Entry.Summary is VirtualTerminalPopupSummary.FileOrDirectoryInfo fileInfo)
					{
						return fileInfo.IsDirectory ? ShortcutButtonIcon.Go : ShortcutButtonIcon.Open;
					}

					return ShortcutButtonIcon.None;
				}
			}

			public string ShortcutTip
			{
				get
				{
					if (Entry.Summary is VirtualTerminalPopupSummary.FileOrDirectoryInfo fileInfo)
						return fileInfo.IsDirectory ? "Open in another tab" : "Open in text editor";

					return null;
				}
			}
		}


		public enum ShortcutButtonIcon
		{
			None,
			Open,
			Go,
		}
	}
}
