using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A list of code completion suggestions the engine made at a position, kept with what is needed
/// to ask it for the description of an entry later: the engine's list, and, for a list made for
/// text not yet in the buffer (immediate completion), that text and its position. Snippet
/// shortcuts can be merged in.
/// </summary>
internal class ParseResult2
{
	/// <summary>The engine's suggestion list.</summary>
	public readonly ne k;
	/// <summary>The text the list was made for when it is not in the buffer yet, else null.</summary>
	public readonly string n;
	/// <summary>The line and column the immediate text was placed at (-1 without it).</summary>
	public readonly int l, c;
	/// <summary>The span of the expression before "." or "->" whose template brackets may be completed.</summary>
	public qc g;
	/// <summary>Shortcuts of code snippets shown along with the engine's suggestions.</summary>
	public readonly string[] SnippetShortcuts;

	public ParseResult2(ne list, string immediateText, int line, int column)
	{
		k = list;
		n = immediateText;
		l = line;
		c = column;
		SnippetShortcuts = new string[0];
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
		SnippetShortcuts = source.SnippetShortcuts.Concat(snippetShortcuts ?? new string[0]).Distinct().ToArray();
	}
}
