using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Turns where a suggestion is declared (as the engine reports it with the suggestion's
/// description) into the text the suggestion list shows: the structured form of its
/// documentation comment and the "file(line)" location.
/// </summary>
internal static class DocCommentFormatter
{
	/// <summary>
	/// The declaration followed by the brief description, the parameters and the details of its
	/// comment; null when the declaration has no comment to structure.
	/// </summary>
	public static string FormatStructuredComment(SnippetExpansionRef location)
	{
		if (location?.Comments == null || location.Comments.Length == 0)
			return null;
		var comment = CommentParser.Parse(string.Join("\n", location.Comments));
		if (comment == null)
			return null;
		var text = new StringBuilder();
		if (!string.IsNullOrEmpty(location.Declaration))
			text.AppendLine(location.Declaration.Trim());
		if (!string.IsNullOrEmpty(comment.Brief))
		{
			if (text.Length > 0)
				text.AppendLine();
			text.AppendLine(comment.Brief.Trim());
		}
		if (comment.ParameterDescriptions != null && comment.ParameterDescriptions.Count > 0)
		{
			text.AppendLine();
			foreach (var parameter in comment.ParameterDescriptions.Where(p => !string.IsNullOrEmpty(p.Value)))
				text.AppendLine(parameter.Key + ": " + parameter.Value.Trim());
		}
		if (!string.IsNullOrEmpty(comment.Details))
		{
			text.AppendLine();
			text.AppendLine(comment.Details.Trim());
		}
		string result = text.ToString().TrimEnd();
		return result.Length == 0 ? null : result;
	}

	/// <summary>"file.h(12)" (the line 1-based) for a known location; null otherwise.</summary>
	public static string GetLocationText(SnippetExpansionRef location)
	{
		if (string.IsNullOrEmpty(location?.File))
			return null;
		return Path.GetFileName(location.File) + "(" + (location.Line + 1) + ")";
	}
}
