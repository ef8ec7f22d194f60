/*
 * Chooses a property-grid editor for a value definition by testing its Source against source
 * interfaces in a fixed order: string list, item list (wrapped so it looks like a string list),
 * keyed value, then plain string value. If none matches, it returns null. Each editor implements
 * ValueProperty: Value reads and writes the source, SuggestedValues fills the drop-down,
 * SupportsCustomValues allows free text, and IsDefaultValue compares against the source's default.
 * Drop-down entries that are SuggestedValue objects carry ApplyText, which lets "<Edit...>" open a
 * list editor or lets a browse suggestion rewrite the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;

static class PropertyEditorFactory
{
	/// <summary>
	/// Order matters: a source that implements several interfaces gets the editor of the first one
	/// matched, so a string list wins over a keyed value.
	/// </summary>
	public static ValueProperty CreateEditor(TypedValues.ValueDefinition definition)
	{
		var source = definition.Source;

		var list = source as TypedValues.IStringList;
		if (list != null)
			return new DelimitedListEditor(list, definition.FlagsSeparator);

		var itemList = source as TypedValues.IItemList;
		if (itemList != null)
			return new DelimitedListEditor(new ListSourceAdapter(itemList), definition.FlagsSeparator);

		var keyed = source as TypedValues.IKeyedValue;
		if (keyed != null)
			return new MappedValueEditor(keyed);

		var str = source as TypedValues.IStringValue;
		if (str != null)
			return new SuggestionEditor(str);
		return null;
	}

	/// <summary>
	/// Exposes only the keys of the item list as strings. Writing passes the string array straight
	/// to SetItems. Editor surfaces the wrapped source's IListEditor so that DelimitedListEditor
	/// can still reach a custom list editor through the adapter.
	/// </summary>
	class ListSourceAdapter : TypedValues.IStringList, TypedValues.IValueSource
	{
		TypedValues.IItemList _Source;

		public TypedValues.IListEditor Editor => _Source as TypedValues.IListEditor;

		public ListSourceAdapter(TypedValues.IItemList source)
		{
			_Source = source;
		}

		public string[] Items
		{
			get
			{
				var items = _Source.GetItems();
				// A null item set stays null, and readers wrap it with EnsureNotNull.
				if (items == null)
					return null;
				return items.Select(i => i.Key).ToArray();
			}
			set
			{
				_Source.SetItems(value);
			}
		}

		public string[] DefaultItems => _Source.GetDefaultItems();
	}

	class DelimitedListEditor : ValueProperty
	{
		TypedValues.IStringList _List;
		readonly char _Separator;
		const string EditLabel = "<Edit...>";
		/// <summary>
		/// Holds the text and item array from the last dialog edit. When the grid writes back
		/// exactly that text, the setter stores the dialog's array instead of re-splitting the
		/// text.
		/// </summary>
		KeyValuePair<string, string[]> _LastEdit;
		readonly object[] _Suggestions;

		public DelimitedListEditor(TypedValues.IStringList list, char separator)
		{
			_List = list;
			_Separator = separator;
			_Suggestions = new object[] { new EditAction(this) };
		}

		public string JoinedValue
		{
			get
			{
				// A null list reads as empty and null entries are dropped. For example, ["a",
				// null, "b"] with ';' gives "a;b".
				return string.Join(new string(_Separator, 1), _List.Items.EnsureNotNull().WhereNotNullArray());
			}
			set
			{
				if (value == null)
					value = "";
				string[] items;
				// Re-splitting drops empty entries, so "a;;b" is stored as ["a","b"].
				if (value == _LastEdit.Key)
					items = _LastEdit.Value;
				else
					items = value.SplitRemovingEmpty(new[] { _Separator });
				_List.Items = items;
			}
		}

		private string EditList(string text)
		{
			string[] items;
			// If the text still matches the stored value, the editor starts from the stored items
			// rather than a split of the text.
			if (text == JoinedValue)
				items = _List.Items.EnsureNotNull().WhereNotNullArray();
			else
				items = text.Split(new[] { _Separator }, StringSplitOptions.RemoveEmptyEntries);

			// A list editor supplied by the source is preferred, either directly or through the
			// adapter. Otherwise the generic window is used, and a null result from it keeps the
			// prior items.
			var editor = _List as TypedValues.IListEditor ?? (_List as ListSourceAdapter)?.Editor;
			if (editor != null)
				editor.EditList(ref items, _Separator);
			else
				items = ListEditWindow.RunForSimpleList("Edit List", items, _Separator) ?? items;

			var result = string.Join(";", items);
			_LastEdit = new KeyValuePair<string, string[]>(result, items);
			return result;
		}

		public object[] SuggestedValues => _Suggestions;

		public object Value
		{
			get
			{
				return JoinedValue;
			}
			set
			{
				JoinedValue = value?.ToString();
			}
		}

		public bool SupportsCustomValues => true;

		public bool IsDefaultValue(object val)
		{
			string str = val?.ToString();
			// The "<Edit...>" entry never counts as the default.
			if (str == EditLabel)
				return false;
			// Unlike the setter, this split keeps empty entries, so "a;;b" is three items. A null
			// value compares as an empty array.
			var items = str?.Split(new[] { _Separator }) ?? new string[0];
			var defValue = _List.DefaultItems ?? new string[0];
			return items.SequenceEqual(defValue);
		}

		class EditAction : SuggestedValue
		{
			DelimitedListEditor _Editor;

			public EditAction(DelimitedListEditor editor)
			{
				_Editor = editor;
			}

			public string ApplyText(string text) => _Editor.EditList(text);

			public override string ToString() => EditLabel;
		}
	}

	class MappedValueEditor : ValueProperty
	{
		TypedValues.IKeyedValue _Provider;
		readonly Dictionary<string, TypedValues.KeyedItem> _ValueLookup;

		public MappedValueEditor(TypedValues.IKeyedValue provider)
		{
			_Provider = provider;
			// Built once at construction from the suggestions that have non-null keys. Suggestions
			// added later are not found by the Value getter.
			_ValueLookup = provider.Suggestions.EnsureNotNull().Where(s => s.Key != null).ToOverridingDictionary(s => s.Key);
		}

		public object[] SuggestedValues => _Provider.Suggestions.EnsureNotNull().Cast<object>().ToArray();

		public object Value
		{
			get
			{
				// A key that matches a suggestion is returned as its KeyedItem for the grid to
				// display. An unknown key is returned as the raw string.
				var cur = _Provider.Key;
				if (cur == null)
					return null;

				if (_ValueLookup.TryGetValue(cur, out var res))
					return res;
				return cur;
			}
			set
			{
				// A picked item stores its Key, while typed text is stored as its ToString.
				if (value is TypedValues.KeyedItem item)
				{
					_Provider.Key = item.Key;
					return;
				}
				_Provider.Key = value?.ToString();
			}
		}

		public bool SupportsCustomValues => _Provider.AllowsCustomValues;

		public bool IsDefaultValue(object val)
		{
			// A null default key counts as "", so an item whose Key is "" matches it. Any value
			// that is neither an item nor a string is default only when it is null.
			if (val is TypedValues.KeyedItem item)
				return item.Key == (_Provider.DefaultValue.Key ?? "");
			string str = val as string;
			if (str != null)
				return str == (_Provider.DefaultValue.Key ?? "");
			return val == null;
		}
	}

	class SuggestionEditor : ValueProperty
	{
		readonly TypedValues.IStringValue _Provider;

		public SuggestionEditor(TypedValues.IStringValue provider)
		{
			_Provider = provider;
		}

		public object[] SuggestedValues
		{
			get
			{
				// Only browsable providers offer a suggestion. Returning null means the grid shows
				// no drop-down.
				var p = _Provider as TypedValues.IBrowsableValue;
				if (p != null)
				{
					var suggestion = p.GetSuggestion();
					if (suggestion != null)
						return new object[] { new SuggestionItem(this, p, suggestion) };
				}
				return null;
			}
		}

		public object Value
		{
			get
			{
				return _Provider.Value;
			}
			set
			{
				_Provider.Value = value?.ToString();
			}
		}

		public bool SupportsCustomValues => true;

		public bool IsDefaultValue(object val)
		{
			return _Provider.DefaultValue == val?.ToString();
		}

		class SuggestionItem : SuggestedValue
		{
			SuggestionEditor _Parent;
			TypedValues.IBrowsableValue _Provider;
			string _Suggestion;

			public SuggestionItem(SuggestionEditor parent, TypedValues.IBrowsableValue provider, string suggestion)
			{
				_Parent = parent;
				_Provider = provider;
				_Suggestion = suggestion;
			}

			public string ApplyText(string text) => _Provider.ApplySuggestion(text);

			public override string ToString()
			{
				return _Suggestion;
			}
		}
	}
}
