using System.Collections.Generic;
using System.Text;

/// <summary>
/// Code to be inserted, line by line, where some parts are placeholders (names the user is
/// expected to edit) rather than fixed text.
/// </summary>
public class CodeSnippet
{
	public abstract class CodeSegment
	{
		public readonly string Text;

		protected CodeSegment(string text)
		{
			Text = text;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	public class TextSegment : CodeSegment
	{
		public TextSegment(string text) : base(text) { }
	}

	/// <summary>
	/// A part the user will likely change, e.g. a generated parameter name.
	/// </summary>
	public class PlaceholderSegment : CodeSegment
	{
		public PlaceholderSegment(string text) : base(text) { }
	}

	public class CodeLine
	{
		/// <summary>Extra indentation levels of the line.</summary>
		public readonly int Indent;
		public readonly List<CodeSegment> Segments = new List<CodeSegment>();

		public CodeLine(int indent)
		{
			Indent = indent;
		}

		/// <summary>
		/// A line made of parts each marked by its first character: '+' for a placeholder,
		/// anything else (e.g. '-') for fixed text.
		/// </summary>
		public CodeLine(int indent, string[] markedParts)
			: this(indent)
		{
			foreach (var part in markedParts ?? new string[0])
			{
				if (string.IsNullOrEmpty(part))
					continue;
				string text = part.Substring(1);
				if (part[0] == '+')
					Segments.Add(new PlaceholderSegment(text));
				else
					Segments.Add(new TextSegment(text));
			}
		}

		public string GetText()
		{
			var builder = new StringBuilder();
			foreach (var segment in Segments)
				builder.Append(segment.Text);
			return builder.ToString();
		}

		public override string ToString()
		{
			return GetText();
		}
	}

	public readonly List<CodeLine> Lines;

	public CodeSnippet(CodeLine[] lines)
	{
		Lines = new List<CodeLine>(lines ?? new CodeLine[0]);
	}

	/// <summary>
	/// The text of the snippet with each line indented by indent repeated (Indent + 1) times
	/// after the first level, joined with newLine.
	/// </summary>
	public string ToText(string indent, string newLine)
	{
		var builder = new StringBuilder();
		for (int i = 0; i < Lines.Count; i++)
		{
			if (i > 0)
				builder.Append(newLine);
			for (int level = 0; level < Lines[i].Indent; level++)
				builder.Append(indent);
			builder.Append(Lines[i].GetText());
		}
		return builder.ToString();
	}
}
