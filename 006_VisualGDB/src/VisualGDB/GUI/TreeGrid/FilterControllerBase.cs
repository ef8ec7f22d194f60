using System;
using System.ComponentModel;
using System.Linq;
using VelmeNex.WPF.SmartTextEditors;

/// <summary>
/// The text filter of a filter box: keeps the typed text, parses it into a NameFilter and lets
/// the derived controller apply it. Filters confirmed with Enter are offered as suggestions.
/// </summary>
public abstract class FilterControllerBase : IFilterController
{
	string _TextFilter;

	/// <summary>
	/// The parsed form of TextFilter; null while the filter text is empty.
	/// </summary>
	protected NameFilter _ParsedFilter;

	protected FilterControllerBase(IFilterSuggestionManager suggestions = null)
	{
		Suggestions = suggestions;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

	public IFilterSuggestionManager Suggestions { get; }

	public string TextFilter
	{
		get => _TextFilter;
		set
		{
			if (_TextFilter == value)
				return;
			_TextFilter = value;
			_ParsedFilter = NameFilter.Parse(value);
			OnPropertyChanged(nameof(TextFilter));
			ApplyFilter();
		}
	}

	/// <summary>
	/// True while a non-empty filter is in effect.
	/// </summary>
	public bool IsFiltering => _ParsedFilter != null;

	public void OnEnterPressed()
	{
		if (_ParsedFilter != null)
			Suggestions?.AddSuggestion(_TextFilter, SuggestionAddReason.ReturnPressed);
	}

	/// <summary>
	/// Applies the current filter; derived controllers call the base first, then filter their items.
	/// </summary>
	protected virtual void ApplyFilter()
	{
		OnPropertyChanged(nameof(IsFiltering));
	}

	/// <summary>
	/// A parsed filter text: the words separated by spaces. A text matches when it contains every
	/// word, ignoring case. A word with '*' or '?' matches as a wildcard pattern against a part of
	/// the text.
	/// </summary>
	public class NameFilter
	{
		readonly string[] _Words;

		NameFilter(string[] words)
		{
			_Words = words;
		}

		public string[] Words => _Words;

		/// <summary>
		/// Returns null for a null or blank text, which means "no filter".
		/// </summary>
		public static NameFilter Parse(string text)
		{
			var words = (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			return words.Length == 0 ? null : new NameFilter(words);
		}

		public bool Matches(string text)
		{
			if (text == null)
				return false;
			return _Words.All(w => WordMatches(w, text));
		}

		static bool WordMatches(string word, string text)
		{
			if (word.IndexOfAny(new[] { '*', '?' }) < 0)
				return text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
			var pattern = System.Text.RegularExpressions.Regex.Escape(word).Replace(@"\*", ".*").Replace(@"\?", ".");
			return System.Text.RegularExpressions.Regex.IsMatch(text, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}

		public override string ToString() => string.Join(" ", _Words);
	}
}
