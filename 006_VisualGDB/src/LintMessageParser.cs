/*
 * Parses lint diagnostics, but only inside a context opened by LintScopeFactory. Each parser
 * instance handles one message in two steps. First, a location line sets the file and line; then a
 * message line sets the severity, file name and body and produces the formatted text.
 */
using System;
using VisualGDB.Backend.AdvancedBuildLogs;
using static VisualGDB.Backend.RegularExpressionCollection;

internal class LintMessageParser : BuildMessageParserBase, IOutputProvider
{
	public int Priority => 1000;

	public LintMessageParser(BuildMessageRegexes regexes)
		: base(regexes)
	{
	}

	public IArgumentParser Build(string line, BuildContext context)
	{
		// The context type check keeps the lint location pattern from being applied to output
		// outside a lint scope.
		if (context is LintScopeFactory.LintScopeParser && BuildPatterns.Lint.Location.IsMatch(line))
			return new LintLocationParser(this);
		return null;
	}

	private class LintLocationParser : IArgumentParser
	{
		private LintMessageParser _Owner;
		private ParsedBuildMessage _Message;

		public LintLocationParser(LintMessageParser owner)
		{
			_Owner = owner;
		}

		public ParsedBuildMessage Validate(bool complete) => _Message;

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string text, out BuildCommand command, out int lineOffset)
		{
			command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
			lineOffset = 0;

			// A null File means no location line has been taken yet, and until then only a
			// location line is accepted.
			if (_Message.Location.File == null)
			{
				RegexMatch match = _Owner.BuildPatterns.Lint.Location.Match(line);
				if (match.Success)
				{
					// The line number is decremented, so 12 becomes 11; the column is 0.
					_Message.Location = new SourceLocation4(resolver.ResolveFilePath(match.Groups[1].Value), int.Parse(match.Groups[2].Value) - 1, 0);
					command = new BuildCommand(line, UpdateMode.Auto, _Message.Location, match.Groups, 1, 1);
					return FileAccessFlags.Read;
				}
			}
			else
			{
				RegexMatch match = _Owner.BuildPatterns.Lint.Message.Match(line);
				if (match.Success)
				{
					// Only the exact lowercase words error and warning select those severities;
					// any other word gives a note.
					switch (match.Groups[1].Value)
					{
						case "error":
							_Message.MessageType = ParsedBuildMessageType.Error;
							break;
						case "warning":
							_Message.MessageType = ParsedBuildMessageType.Warning;
							break;
						default:
							_Message.MessageType = ParsedBuildMessageType.Note;
							break;
					}

					_Message.FileName = match.Groups[2].Value.TrimEnd(':');
					_Message.Body = match.Groups[3].Value;
					text = FormatParsedMessage(_Message);
					command = new BuildCommand(line, _Message.Severity, default(SourceLocation4));
					return FileAccessFlags.Read | FileAccessFlags.Write;
				}

				// A line after the location that is not a message line still returns Read.
				return FileAccessFlags.Read;
			}

			// Reached only while no location is set and the line is not a location line.
			return FileAccessFlags.None;
		}
	}
}
