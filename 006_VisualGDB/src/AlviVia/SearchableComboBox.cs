using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace AlviVia
{
	/// <summary>
	/// An editable combo box that narrows its list to the items matching the typed text. The
	/// FilterItem event decides a match; without a handler an item matches when its text contains
	/// the typed text, ignoring case.
	/// </summary>
	public class SearchableComboBox : ComboBox
	{
		public class FilterItemEventArgs : EventArgs
		{
			public object Item;
			public string Filter;
			public bool Match;
		}

		public event EventHandler<FilterItemEventArgs> FilterItem;

		public SearchableComboBox()
		{
			IsEditable = true;
			IsTextSearchEnabled = false;
			AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
		}

		/// <summary>
		/// The typed text equals the selected item's text right after a selection, so the whole list
		/// stays visible then.
		/// </summary>
		void OnTextChanged(object sender, TextChangedEventArgs e)
		{
			var view = CollectionViewSource.GetDefaultView(ItemsSource ?? Items);
			if (view == null)
				return;
			string filter = Text;
			if (string.IsNullOrEmpty(filter) || (SelectedItem != null && GetItemText(SelectedItem) == filter))
				view.Filter = null;
			else
			{
				view.Filter = item => Matches(item, filter);
				IsDropDownOpen = true;
			}
		}

		bool Matches(object item, string filter)
		{
			var args = new FilterItemEventArgs { Item = item, Filter = filter, Match = GetItemText(item).IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0 };
			FilterItem?.Invoke(this, args);
			return args.Match;
		}

		string GetItemText(object item)
		{
			if (item == null)
				return "";
			if (string.IsNullOrEmpty(DisplayMemberPath))
				return item.ToString();
			return item.GetType().GetProperty(DisplayMemberPath)?.GetValue(item)?.ToString() ?? "";
		}
	}
}
