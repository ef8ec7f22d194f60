using VisualGDB.Backend.AdvancedBuildLogs;
using static VisualGDB.Backend.RegularExpressionCollection;

/// <summary>
/// Common part of the build-output message parsers: keeps the patterns they match lines with and
/// turns a parsed message back into one plain "file(line,col): type: text" line.
/// </summary>
internal abstract class BuildMessageParserBase
{
	protected BuildMessageParserBase(BuildMessageRegexes regexes)
	{
		BuildPatterns = regexes;
	}

	protected BuildMessageRegexes BuildPatterns { get; }

	/// <summary>
	/// Maps a tool's severity word ("error", "fatal error", "warning", "note", ...) onto a message
	/// type; anything that is neither an error nor a warning is a note.
	/// </summary>
	public static ParsedBuildMessageType ParseType(string text)
	{
		text = (text ?? "").ToLowerInvariant();
		if (text.Contains("error"))
			return ParsedBuildMessageType.Error;
		if (text.Contains("warning"))
			return ParsedBuildMessageType.Warning;
		return ParsedBuildMessageType.Note;
	}

	/// <summary>
	/// Location is 0-based and shown 1-based; a negative line or column is unknown and left out,
	/// and a location without a file gives the type and text alone.
	/// </summary>
	public static string FormatMessage(ParsedBuildMessageType type, SourceLocation4 location, string body)
	{
		string text = type.ToString().ToLowerInvariant() + ": " + body;
		if (!location.IsValid)
			return text;
		var pos = location.Position;
		if (pos.Line < 0)
			return location.File + ": " + text;
		if (pos.CharOffset < 0)
			return string.Format("{0}({1}): {2}", location.File, pos.Line + 1, text);
		return string.Format("{0}({1},{2}): {3}", location.File, pos.Line + 1, pos.CharOffset + 1, text);
	}

	public static string CreateLineAnnotation(ParsedBuildMessageType type, SourceLocation4 location, string body) => FormatMessage(type, location, body);

	/// <summary>
	/// The tool's message code (FileName, e.g. "Pe020") goes ahead of the text when there is one.
	/// </summary>
	public static string FormatParsedMessage(ParsedBuildMessage message)
	{
		string body = string.IsNullOrEmpty(message.FileName) ? message.Body : message.FileName + ": " + message.Body;
		return FormatMessage(message.MessageType, message.Location, body);
	}

	public static string AppendExpandedMessage(ParsedBuildMessage message) => FormatParsedMessage(message);
}
