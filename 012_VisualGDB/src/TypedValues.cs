/// <summary>
/// Values that describe themselves for the property grid instead of through CLR properties: a
/// definition names the value and holds its source, and the source's interfaces tell which editor
/// fits it (a string list, a list of keyed items, a value picked by key, a string with
/// suggestions).
/// </summary>
public static class TypedValues
{
	/// <summary>One value shown in the property grid.</summary>
	public class ValueDefinition
	{
		public string FriendlyName;
		public string Description;
		/// <summary>Separates the items of list values when they are shown as one string; 0 means ';'.</summary>
		public char FlagsSeparator;
		/// <summary>The object that reads and writes the value; one of the interfaces below.</summary>
		public object Source;
	}

	/// <summary>Marks an object that supplies a typed value.</summary>
	public interface IValueSource
	{
	}

	/// <summary>A list of strings edited as a whole.</summary>
	public interface IStringList
	{
		string[] Items { get; set; }
		string[] DefaultItems { get; }
	}

	/// <summary>A list of keyed items; it is set back from the item keys.</summary>
	public interface IItemList
	{
		KeyedItem[] GetItems();
		void SetItems(string[] keys);
		string[] GetDefaultItems();
	}

	/// <summary>A list that brings its own editing dialog.</summary>
	public interface IListEditor
	{
		void EditList(ref string[] items, char separator);
	}

	/// <summary>A value chosen by key from suggestions, optionally allowing other keys.</summary>
	public interface IKeyedValue
	{
		KeyedItem[] Suggestions { get; }
		string Key { get; set; }
		bool AllowsCustomValues { get; }
		KeyedItem DefaultValue { get; }
	}

	/// <summary>A free string value.</summary>
	public interface IStringValue
	{
		string Value { get; set; }
		string DefaultValue { get; }
	}

	/// <summary>A string value that can offer a suggestion, applied through ApplySuggestion (for example a browse dialog).</summary>
	public interface IBrowsableValue : IStringValue
	{
		/// <summary>The text of the suggestion entry, or null for none.</summary>
		string GetSuggestion();

		/// <summary>Applies the suggestion to the current text and returns the new text.</summary>
		string ApplySuggestion(string text);
	}

	/// <summary>An item with a key and the text shown for it (the key when there is no text).</summary>
	public class KeyedItem
	{
		public string Key;
		public string DisplayText;

		public KeyedItem()
		{
		}

		public KeyedItem(string key, string displayText)
		{
			Key = key;
			DisplayText = displayText;
		}

		public override string ToString()
		{
			return DisplayText ?? Key ?? "";
		}
	}
}
