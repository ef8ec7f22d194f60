using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reads the documentation comment of a declaration (Doxygen markers or XML documentation, as
/// DocCommentParser understands them) into the parts the argument hints and tooltips show.
/// </summary>
internal static class CommentParser
{
	public class ParsedComment
	{
		/// <summary>The brief description (the summary).</summary>
		public string Brief;
		/// <summary>The text that follows the brief description and the parameters.</summary>
		public string Details;
		/// <summary>The whole comment text without the comment markers.</summary>
		public string FullText;
		/// <summary>The description of each parameter, by parameter name.</summary>
		public Dictionary<string, string> ParameterDescriptions;
	}

	/// <summary>The parts of a comment; null for no comment or one without text.</summary>
	public static ParsedComment Parse(string comment)
	{
		if (string.IsNullOrWhiteSpace(comment))
			return null;
		var parsed = DocCommentParser.ParseComment(new SymbolDetails { Documentation = comment });
		if (parsed == null || (string.IsNullOrEmpty(parsed.RawText) && parsed.Summary == null))
			return null;
		return new ParsedComment
		{
			Brief = parsed.Summary ?? parsed.RawText,
			Details = parsed.Remarks,
			FullText = parsed.RawText,
			ParameterDescriptions = parsed.ParamDescriptions?.ToDictionary(p => p.Key, p => p.Value) ?? new Dictionary<string, string>(),
		};
	}
}
