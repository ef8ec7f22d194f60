/*
 * Recognizes Keil compiler and linker diagnostic lines and turns them into parsed build messages.
 * Build tests a line against the three Keil patterns and returns a new line parser, which fills
 * one ParsedBuildMessage as lines arrive and hands it out through Validate. After a compiler
 * message, the line parser tracks a small state so that a following code quote and its underline
 * are kept with that message.
 */
using System;
using VisualGDB.Backend.AdvancedBuildLogs;
using static VisualGDB.Backend.RegularExpressionCollection;

internal class KeilMessageParser : BuildMessageParserBase, IOutputProvider
{
	public int Priority => 1000;

	public KeilMessageParser(BuildMessageRegexes regexes)
		: base(regexes)
	{
	}

	/// <summary>
	/// Returns null when no Keil pattern matches, so the line is left to other providers; a match
	/// only picks the parser and fills no message fields.
	/// </summary>
	public IArgumentParser Build(string line, BuildContext context)
	{
		if (BuildPatterns.Keil.CompilerMessage.IsMatch(line) || BuildPatterns.Keil.CompilerMessageWithColumn.IsMatch(line) || BuildPatterns.Keil.LinkerMessage.IsMatch(line))
			return new KeilMessageLineParser(this);
		return null;
	}

	private class KeilMessageLineParser : IArgumentParser
	{
		private KeilMessageParser _Owner;
		private QuoteState _State;
		private ParsedBuildMessage _Message;

		public KeilMessageLineParser(KeilMessageParser owner)
		{
			_Owner = owner;
		}

		public ParsedBuildMessage Validate(bool complete) => _Message;

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string text, out BuildCommand command, out int lineOffset)
		{
			lineOffset = 0;
			// Tabs become spaces before any pattern is tried, so the patterns only have to handle
			// spaces.
			line = line.Replace('\t', ' ');

			// Quote handling runs only after a compiler message has set _State, and only for lines
			// that look like a code quote; any other line falls through to the message patterns.
			if (_State != QuoteState.None && _Owner.BuildPatterns.GCC.PossibleCodeQuote.IsMatch(line))
			{
				switch (_State)
				{
					// The first quote line after a message is taken as the quoted source, and the
					// parser then expects an underline.
					case QuoteState.MessageStart:
						command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
						_State = QuoteState.AwaitingUnderline;
						return FileAccessFlags.Read;
					// An underline is accepted with Write added; any other quote line returns None
					// with lineOffset 1, and _State stays AwaitingUnderline.
					case QuoteState.AwaitingUnderline:
						command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
						if (_Owner.BuildPatterns.GCC.CodeQuoteUnderline.IsMatch(line))
							return FileAccessFlags.Read | FileAccessFlags.Write;
						lineOffset = 1;
						return FileAccessFlags.None;
				}
			}

			RegexMatch match;
			if ((match = _Owner.BuildPatterns.Keil.CompilerMessage.Match(line)).Success)
			{
				// Any type text other than exactly "Warning" is treated as an error.
				_Message.MessageType = match.Groups[3].Value == "Warning" ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
				_Message.Location = new SourceLocation4(resolver.ResolveFilePath(match.Groups[1].Value), int.Parse(match.Groups[2].Value) - 1, 0);
				_Message.FileName = match.Groups[4].Value.TrimEnd(':');
				_Message.Body = match.Groups[5].Value;
				text = FormatParsedMessage(_Message);
				command = new BuildCommand(line, _Message.Severity, _Message.Location, match.Groups, 1, 1);
				_State = QuoteState.MessageStart;
				return FileAccessFlags.Read | FileAccessFlags.Execute;
			}

			if ((match = _Owner.BuildPatterns.Keil.CompilerMessageWithColumn.Match(line)).Success)
			{
				_Message.MessageType = match.Groups[4].Value == "Warning" ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
				_Message.Location = new SourceLocation4(resolver.ResolveFilePath(match.Groups[1].Value), int.Parse(match.Groups[2].Value) - 1, int.Parse(match.Groups[3].Value) - 1);
				_Message.FileName = match.Groups[5].Value.TrimEnd(':');
				_Message.Body = match.Groups[6].Value;
				text = FormatParsedMessage(_Message);
				command = new BuildCommand(line, _Message.Severity, _Message.Location, match.Groups, 1, 1);
				_State = QuoteState.MessageStart;
				return FileAccessFlags.Read | FileAccessFlags.Execute;
			}

			if ((match = _Owner.BuildPatterns.Keil.LinkerMessage.Match(line)).Success)
			{
				// Linker lines carry no file position, so Location keeps whatever an earlier
				// compiler message on this parser set, and _State is left unchanged.
				_Message.MessageType = match.Groups[1].Value == "Warning" ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
				_Message.FileName = match.Groups[2].Value.TrimEnd(':');
				_Message.Body = match.Groups[3].Value;
				text = FormatParsedMessage(_Message);
				command = new BuildCommand(line, _Message.Severity, _Message.Location, match.Groups, 1, 1);
				return FileAccessFlags.Read | FileAccessFlags.Write | FileAccessFlags.Execute;
			}

			// No Keil pattern matched: the command is default and nothing is claimed.
			command = default(BuildCommand);
			return FileAccessFlags.None;
		}

		private enum QuoteState
		{
			None,
			MessageStart,
			AwaitingUnderline,
		}
	}
}
