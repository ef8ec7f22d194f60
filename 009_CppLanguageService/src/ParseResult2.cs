using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// A list of code completion suggestions the engine made at a position, kept with what is needed
/// to ask it for the description of an entry later: the engine's list, and, for a list made for
/// text not yet in the buffer (immediate completion), that text and its position. Snippet
/// shortcuts can be merged in. The names of all items are kept in one string (Text), each item
/// pointing at its name by offset and length.
/// </summary>
internal class ParseResult2
{
	/// <summary>What a completion item is and how it relates to the completion point.</summary>
	[Flags]
	public enum ItemFlags
	{
		None = 0,
		/// <summary>A member the accessed type has from one of its base classes.</summary>
		Inherited = 0x1,
		/// <summary>A member that cannot be reached from the completion point (private or protected).</summary>
		Inaccessible = 0x8,
		/// <summary>A member of the class whose method the completion point is in.</summary>
		OwnMember = 0x40,
		/// <summary>A member declared by the accessed type itself (or, outside member access, a name the project declares).</summary>
		DirectMember = 0x80,
		/// <summary>The item's type is the type expected at the completion point.</summary>
		ExactTypeMatch = 0x100,
		/// <summary>The item's type converts to the type expected at the completion point.</summary>
		PartialTypeMatch = 0x200,
		/// <summary>A C function that takes the expression before "." or "->" as its first argument.</summary>
		CFunctionMatch = 0x400,
		/// <summary>With CFunctionMatch: the first parameter is a pointer, so the expression is passed by address.</summary>
		PassByAddress = 0x800,
		/// <summary>With CFunctionMatch: the function takes no other argument.</summary>
		SingleArgument = 0x1000,
		/// <summary>The shortcut of a code snippet merged into the list.</summary>
		Snippet = 0x40000000,
	}

	/// <summary>One suggestion of the list.</summary>
	public struct ParsedItem
	{
		/// <summary>Where the item's name starts in the list's Text.</summary>
		public int NameOffset;
		public int NameLength;
		public ItemFlagsKind Kind;
		public ItemFlags Flags;
		/// <summary>The access of a member.</summary>
		public ScopeKind Scope;
		public ItemLinkKind LinkKind;
		/// <summary>The number of comment lines the declaration has (shown in its tooltip).</summary>
		public int CommentLines;
	}

	/// <summary>How long the engine took to make the list, in milliseconds.</summary>
	public struct CompletionTimings
	{
		public int ParseTime;
		public int QueryTime;
		public int SortTime;
		public int FilterTime;
	}

	/// <summary>The engine's suggestion list.</summary>
	public readonly CompletionSuggestions k;
	/// <summary>The text the list was made for when it is not in the buffer yet, else null.</summary>
	public readonly string n;
	/// <summary>The line and column the immediate text was placed at (-1 without it).</summary>
	public readonly int l, c;
	/// <summary>The span of the expression before "." or "->" (the argument of a matched C function).</summary>
	public ColumnSpan g;
	/// <summary>Shortcuts of code snippets shown along with the engine's suggestions.</summary>
	public readonly string[] SnippetShortcuts;
	/// <summary>The names of all items, one after the other.</summary>
	public readonly string Text;
	public readonly ParsedItem[] Items;
	public readonly ParseOptions2 Options;

	public ParseResult2(CompletionSuggestions list, string immediateText, int line, int column)
	{
		k = list;
		n = immediateText;
		l = line;
		c = column;
		SnippetShortcuts = new string[0];
		Options = list?.Options ?? new ParseOptions2();
		var text = new StringBuilder();
		var items = new List<ParsedItem>();
		foreach (var item in list?.Items ?? new CompletionSuggestions.Item[0])
		{
			items.Add(new ParsedItem
			{
				NameOffset = text.Length,
				NameLength = (item.Name ?? "").Length,
				Kind = (ItemFlagsKind)item.CursorKind,
				Flags = (ItemFlags)item.Flags,
				Scope = item.Access,
				LinkKind = item.LinkKind,
				CommentLines = item.CommentLines,
			});
			text.Append(item.Name);
		}
		Text = text.ToString();
		Items = items.ToArray();
	}

	/// <summary>
	/// The same list with the given snippet shortcuts added (shortcuts already in it are not
	/// repeated).
	/// </summary>
	public ParseResult2(ParseResult2 source, IEnumerable<string> snippetShortcuts)
	{
		k = source.k;
		n = source.n;
		l = source.l;
		c = source.c;
		g = source.g;
		Options = source.Options;
		var added = (snippetShortcuts ?? new string[0]).Where(s => !string.IsNullOrEmpty(s) && !source.SnippetShortcuts.Contains(s)).Distinct().ToArray();
		SnippetShortcuts = source.SnippetShortcuts.Concat(added).ToArray();
		var text = new StringBuilder(source.Text);
		var items = new List<ParsedItem>(source.Items);
		foreach (var shortcut in added)
		{
			items.Add(new ParsedItem { NameOffset = text.Length, NameLength = shortcut.Length, Flags = ItemFlags.Snippet });
			text.Append(shortcut);
		}
		Text = text.ToString();
		Items = items.ToArray();
	}

	/// <summary>The text the list was made for when it is not in the buffer yet (immediate completion), else null.</summary>
	public string SourceText => n;

	/// <summary>The span of the expression a matched C function takes as its first argument.</summary>
	public ColumnSpan FunctionMatch => g;

	public CompletionTimings Timings => k == null ? default(CompletionTimings) : new CompletionTimings
	{
		ParseTime = k.ParseTime,
		QueryTime = k.QueryTime,
		SortTime = k.SortTime,
		FilterTime = k.FilterTime,
	};

	public int GetCount()
	{
		return Items.Length;
	}

	public int GetItemCount()
	{
		return Items.Length;
	}

	public string GetName(int index)
	{
		var item = Items[index];
		return Text.Substring(item.NameOffset, item.NameLength);
	}
}
