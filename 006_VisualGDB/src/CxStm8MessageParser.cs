/*
 * Parses one-line diagnostics from the CXSTM8 toolchain. Build checks the first line after turning
 * tabs into spaces. The matcher then reads each matching line into the same accumulated message,
 * reusing the GCC location parser for file, line and column.
 */
using System;
using System.Text.RegularExpressions;
using VisualGDB.Backend.AdvancedBuildLogs;

class CxStm8MessageParser : BuildMessageParserBase, IOutputProvider
{
	public int Priority => 1000;
	public CxStm8MessageParser(VisualGDB.Backend.RegularExpressionCollection.BuildMessageRegexes regexes) : base(regexes)
	{
	}
	public IArgumentParser Build(string line, BuildContext context)
	{
		// Tabs become spaces before matching, as in ParseArguments, so the pattern only has to
		// handle spaces.
		line = line.Replace('\t', ' ');
		if (BuildPatterns.CXSTM8.ToolMessage.IsMatch(line))
			return new CxStm8ToolMatcher(this);
		return null;
	}

	class CxStm8ToolMatcher : IArgumentParser
	{
		CxStm8MessageParser _Parser;
		ParsedBuildMessage _Accumulated;
		public CxStm8ToolMatcher(CxStm8MessageParser parser)
		{
			_Parser = parser;
		}

		public ParsedBuildMessage Validate(bool forceAccept)
		{
			return _Accumulated;
		}

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string plainTextLine, out BuildCommand command, out int forceRecursion)
		{
			forceRecursion = 0;
			line = line.Replace('\t', ' ');
			string trimmed = line.Trim();
			// Blank lines are accepted with only the Write flag and leave the message unchanged.
			if (trimmed == "")
			{
				command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
				return FileAccessFlags.Write;
			}

			RegexMatch msg;
			if ((msg = _Parser.BuildPatterns.CXSTM8.ToolMessage.Match(line)).Success)
			{
				// Only the exact lowercase "warning" maps to Warning; any other severity text is
				// treated as an error.
				_Accumulated.MessageType = (msg.Groups[1].Value == "warning") ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
				// The file is group 3, so ParseLocation reads the line from group 4 and the column
				// from group 5.
				_Accumulated.Location = GccMessageParser.ParseLocation(msg.Groups, resolver, 3, 0);
				_Accumulated.Body = msg.Groups[6].Value;

				plainTextLine = AppendExpandedMessage(_Accumulated);
				command = new BuildCommand(line, _Accumulated.Severity, _Accumulated.Location, msg.Groups, 1, 1);
				return FileAccessFlags.Read | FileAccessFlags.Write | FileAccessFlags.Execute;
			}
			else
			{
				command = default(BuildCommand);
				return FileAccessFlags.None;
			}
		}
	}
}
