using System;

/// <summary>
/// The code completion suggestions the engine made at one point of a file, in the order of their
/// priority (most likely first).
/// </summary>
[Serializable]
public class ne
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

		public override string ToString()
		{
			return Text ?? Name;
		}
	}

	public readonly Item[] Items;
	/// <summary>The identifier typed before the point, which the suggestions complete.</summary>
	public readonly string Prefix;

	public ne(Item[] items, string prefix)
	{
		Items = items ?? new Item[0];
		Prefix = prefix;
	}

	public int Count => Items.Length;
}
