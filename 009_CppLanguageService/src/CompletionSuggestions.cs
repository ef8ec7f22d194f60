using System;

/// <summary>
/// The code completion suggestions the engine made at one point of a file, in the order of their
/// priority (most likely first).
/// </summary>
[Serializable]
public class CompletionSuggestions
{
	[Serializable]
	public struct Item
	{
		/// <summary>The text inserted when the suggestion is taken.</summary>
		public string Name;
		/// <summary>The suggestion as it reads, e.g. "int Add(int a, int b)".</summary>
		public string Text;
		/// <summary>The type of a variable or the result type of a function; null for others.</summary>
		public string ResultType;
		/// <summary>The brief comment of the declaration, when asked for and present.</summary>
		public string Comment;
		public SymbolKind Kind;
		/// <summary>The parser's priority; a smaller value is a likelier suggestion.</summary>
		public int Priority;
		/// <summary>The parser's cursor kind of the declaration suggested (ItemFlagsKind values).</summary>
		public int CursorKind;
		/// <summary>ParseResult2.ItemFlags values.</summary>
		public int Flags;
		/// <summary>The access of a member.</summary>
		public ScopeKind Access;
		public ItemLinkKind LinkKind;
		/// <summary>The number of lines of the declaration's comment.</summary>
		public int CommentLines;

		public override string ToString()
		{
			return Text ?? Name;
		}
	}

	public readonly Item[] Items;
	/// <summary>The identifier typed before the point, which the suggestions complete.</summary>
	public readonly string Prefix;
	/// <summary>What the engine found out about the completion point.</summary>
	public ParseOptions2 Options = new ParseOptions2();
	/// <summary>How long parsing, asking the parser, sorting and filtering took, in milliseconds.</summary>
	public int ParseTime, QueryTime, SortTime, FilterTime;

	public CompletionSuggestions(Item[] items, string prefix)
	{
		Items = items ?? new Item[0];
		Prefix = prefix;
	}

	public int Count => Items.Length;
}
