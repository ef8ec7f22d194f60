using MeldeTia;
using VisualGDB.Builder;

/// <summary>
/// Reads the CMake errors and warnings out of the lines a CMake server prints, with the CMake
/// message pattern of the build message rules (as the CMake message parser reads it: group 1 the
/// kind, "Error" or "Warning", group 3 the script and group 4 its line).
/// </summary>
internal static class CMakeServerMessageParser
{
	/// <summary>
	/// The message the line starts, with the script path as the project sees it (mapped from the
	/// build machine for a remote project); a message of type Invalid when the line is no CMake
	/// message.
	/// </summary>
	public static VisualGDB.Builder.ParsedBuildMessage ParseLine(SerializableRegex regex, ProjectContext4 context, string line)
	{
		var match = regex?.Match(line ?? "");
		if (match == null || !match.Success)
			return new VisualGDB.Builder.ParsedBuildMessage { Type = BuildMessageType.Invalid, OriginalLine = line };

		var groups = match.Groups ?? new MatchGroup[0];
		string Group(int index) => index < groups.Length ? groups[index].Content : null;

		string kind = Group(1) ?? "";
		string file = Group(3);
		int.TryParse(Group(4), out int lineNumber);
		if (!string.IsNullOrEmpty(file) && context != null && context.HasValidPrimaryHost)
			file = context.PathMapper.MapRemotePath(file, context.DefaultHostContext, context.CommandTransformer, SourcePathMapper.SourceLookupMode.LocalOnly) ?? file;

		return new VisualGDB.Builder.ParsedBuildMessage
		{
			Type = kind.IndexOf("Warning", System.StringComparison.OrdinalIgnoreCase) >= 0 ? BuildMessageType.Warning : BuildMessageType.Error,
			File = string.IsNullOrEmpty(file) ? null : file,
			Line = lineNumber,
			Message = line.Trim(),
			OriginalLine = line,
		};
	}
}
