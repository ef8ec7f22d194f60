using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Formats the tooltip of an entity from its declaration and the comments around it, within the
/// limits the settings give: the longest line, how many comment lines before and after the
/// declaration, and how many declaration lines.
/// </summary>
internal class TooltipFormatter
{
	/// <summary>
	/// The text of a tooltip, made of sections separated by blank lines.
	/// </summary>
	public class Tooltip
	{
		readonly List<string> _Sections = new List<string>();

		public static Tooltip FromText(string text)
		{
			var tip = new Tooltip();
			if (!string.IsNullOrEmpty(text))
				tip._Sections.Add(text);
			return tip;
		}

		/// <summary>Appends the sections of another tooltip (e.g. of another overload).</summary>
		public void Append(Tooltip other)
		{
			if (other != null)
				_Sections.AddRange(other._Sections);
		}

		public override string ToString()
		{
			return string.Join(Environment.NewLine + Environment.NewLine, _Sections);
		}

		/// <summary>The tooltip as the quick info shows it (its text as the description lines).</summary>
		public static implicit operator QuickInfo.Content(Tooltip tip)
		{
			return tip == null ? null : QuickInfo.Content.FromDescription(tip.ToString());
		}

		/// <summary>A quick info text as a tooltip: its title (when set) and its lines as one section.</summary>
		public static implicit operator Tooltip(QuickInfo.Content content)
		{
			if (content == null)
				return null;
			var lines = new List<string>();
			if (!string.IsNullOrEmpty(content.Title))
				lines.Add(content.Title);
			lines.AddRange(content.Lines ?? new List<string>());
			return FromText(string.Join(Environment.NewLine, lines));
		}
	}

	readonly int _MaxLineLength, _MaxPrecedingCommentLines, _MaxFollowingCommentLines, _MaxDeclarationLines;

	public TooltipFormatter(int maxLineLength, int maxPrecedingCommentLines, int maxFollowingCommentLines, int maxDeclarationLines)
	{
		_MaxLineLength = maxLineLength;
		_MaxPrecedingCommentLines = maxPrecedingCommentLines;
		_MaxFollowingCommentLines = maxFollowingCommentLines;
		_MaxDeclarationLines = maxDeclarationLines;
	}

	/// <summary>
	/// The tooltip of the entity the engine described. commentLines of the comments come before
	/// the declaration, the rest after it. compact leaves out the comments; with
	/// parseStructuredComments, "@brief"/"\brief" markers and comment delimiters are stripped;
	/// without showDeclaration only the comments are shown.
	/// </summary>
	public Tooltip Format(SnippetExpansionRef expansion, int commentLines, bool compact, bool parseStructuredComments, bool showDeclaration)
	{
		if (expansion == null)
			return null;
		var comments = (expansion.Comments ?? new string[0]).Select(c => parseStructuredComments ? CleanComment(c) : c).Where(c => c != null).ToArray();
		int before = Math.Max(0, Math.Min(commentLines, comments.Length));
		var text = new StringBuilder();
		if (!compact)
			foreach (var line in comments.Take(before).Reverse().Take(Limit(_MaxPrecedingCommentLines)).Reverse())
				text.AppendLine(Clip(line));
		if (showDeclaration && !string.IsNullOrEmpty(expansion.Declaration))
			foreach (var line in expansion.Declaration.Replace("\r\n", "\n").Split('\n').Take(Limit(_MaxDeclarationLines)))
				text.AppendLine(Clip(line));
		if (!compact)
			foreach (var line in comments.Skip(before).Take(Limit(_MaxFollowingCommentLines)))
				text.AppendLine(Clip(line));
		return Tooltip.FromText(text.ToString().TrimEnd());
	}

	static int Limit(int value)
	{
		return value > 0 ? value : int.MaxValue;
	}

	string Clip(string line)
	{
		if (_MaxLineLength > 3 && line.Length > _MaxLineLength)
			return line.Substring(0, _MaxLineLength - 3) + "...";
		return line;
	}

	static string CleanComment(string line)
	{
		string text = line.Trim();
		foreach (var delimiter in new[] { "///", "//!", "//", "/**", "/*!", "/*", "*/" })
			if (text.StartsWith(delimiter))
				text = text.Substring(delimiter.Length);
		if (text.EndsWith("*/"))
			text = text.Substring(0, text.Length - 2);
		text = text.TrimStart('*', ' ', '\t');
		foreach (var marker in new[] { "@brief", "\\brief" })
			if (text.StartsWith(marker))
				text = text.Substring(marker.Length).TrimStart();
		return text.TrimEnd();
	}
}
