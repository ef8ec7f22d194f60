using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// A code snippet as the editor inserts it: lines of tokens, each line indented by a number of
/// tabs beyond the line the snippet goes into. Some tokens are fields that the user fills in and
/// moves between with Tab once the snippet is in (OccurrenceHighlighter); a field may have a
/// marker drawn around it while it is the current one.
/// </summary>
public class SyntaxDocument
{
	[Flags]
	public enum TokenFlags
	{
		None = 0,
		/// <summary>The word typed before the caret stays in front of the snippet instead of being replaced.</summary>
		KeepPrefix = 1,
	}

	/// <summary>How a field is selected when the user moves to it.</summary>
	[Flags]
	public enum TokenCondition
	{
		None = 0,
		/// <summary>Selected even after it was edited.</summary>
		AlwaysSelect = 1,
		/// <summary>Never selected; the caret only goes to its start.</summary>
		NeverSelect = 2,
	}

	/// <summary>How the current field is drawn.</summary>
	public class FieldMarker
	{
		public readonly HighlightStyle Style;

		public FieldMarker(HighlightStyle style)
		{
			Style = style ?? throw new ArgumentNullException(nameof(style));
		}
	}

	public class Token
	{
		public string Text;
		public bool IsField;
		public TokenCondition Conditions;
		/// <summary>Drawn around the field while it is the current one; null for none.</summary>
		public FieldMarker Marker;

		public bool HasCondition(TokenCondition condition) => (Conditions & condition) != 0;

		public override string ToString() => IsField ? "$" + Text + "$" : Text;
	}

	public class TokenLine
	{
		/// <summary>Tabs added after the indentation of the line the snippet goes into.</summary>
		public int Indent;
		public readonly List<Token> Tokens = new List<Token>();
	}

	public TokenFlags Flags;
	public readonly List<TokenLine> Lines = new List<TokenLine>();

	/// <summary>
	/// Reads a snippet in which fields stand between dollar signs ("for ($i$ = 0; ...)"); "$$" is
	/// a dollar sign. Leading tabs of a line give its indent; every field gets the given marker.
	/// </summary>
	public static SyntaxDocument Parse(string text, TokenFlags flags = TokenFlags.None, FieldMarker marker = null)
	{
		var document = new SyntaxDocument { Flags = flags };
		foreach (var rawLine in (text ?? "").Replace("\r\n", "\n").Split('\n'))
		{
			var line = new TokenLine();
			int pos = 0;
			while (pos < rawLine.Length && rawLine[pos] == '\t')
				pos++;
			line.Indent = pos;

			var literal = new StringBuilder();
			while (pos < rawLine.Length)
			{
				char c = rawLine[pos];
				if (c != '$')
				{
					literal.Append(c);
					pos++;
					continue;
				}
				if (pos + 1 < rawLine.Length && rawLine[pos + 1] == '$')
				{
					literal.Append('$');
					pos += 2;
					continue;
				}
				int end = rawLine.IndexOf('$', pos + 1);
				if (end < 0)
				{
					literal.Append(rawLine, pos, rawLine.Length - pos);
					break;
				}
				if (literal.Length > 0)
				{
					line.Tokens.Add(new Token { Text = literal.ToString() });
					literal.Clear();
				}
				line.Tokens.Add(new Token { Text = rawLine.Substring(pos + 1, end - pos - 1), IsField = true, Marker = marker });
				pos = end + 1;
			}
			if (literal.Length > 0)
				line.Tokens.Add(new Token { Text = literal.ToString() });
			document.Lines.Add(line);
		}
		return document;
	}
}
