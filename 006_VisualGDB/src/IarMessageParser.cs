/*
 * Parses IAR compiler and linker diagnostics. Build picks a linker matcher for linker messages.
 * For compiler messages, or for a code-quote line, it picks a compiler matcher, where a quoted
 * line and its underline may precede the message. The compiler matcher gathers continuation lines
 * into the body and can turn a later instantiation reference into a note. The linker matcher only
 * joins continuation lines. Tabs are replaced with spaces before any pattern is applied.
 */
using System;
using System.Text.RegularExpressions;
using VisualGDB.Backend.AdvancedBuildLogs;

class IarMessageParser : BuildMessageParserBase, IOutputProvider
{
	public int Priority => 1000;
	public IarMessageParser(VisualGDB.Backend.RegularExpressionCollection.BuildMessageRegexes regexes) : base(regexes)
	{
	}
	public IArgumentParser Build(string line, BuildContext context)
	{
		line = line.Replace('\t', ' ');
		if (BuildPatterns.IAR.LinkerMessage.IsMatch(line))
			return new IarLinkerMatcher(this);
		else if (BuildPatterns.IAR.CompilerMessage.IsMatch(line) || BuildPatterns.GCC.PossibleCodeQuote.IsMatch(line))
			return new IarCompilerMatcher(this);
		return null;
	}

	class IarCompilerMatcher : IArgumentParser
	{
		IarMessageParser _Parser;
		enum IarCompilerState
		{
			Start,
			Quoted,
			Done
		}
		/// <summary>
		/// Quote tracking: Start until a code-like line arrives, Quoted after it, and Done after
		/// the underline. Done also stops further quote handling.
		/// </summary>
		IarCompilerState _ExpectedCodePrintState;
		ParsedBuildMessage _AccumulatedMessage;
		MessageNote _InstantiationChainHead;
		/// <summary>
		/// Text of an instantiation reference. It grows with each later line until it can be
		/// parsed.
		/// </summary>
		string _AccumulatedInstantiationStart;

		public IarCompilerMatcher(IarMessageParser parser)
		{
			_Parser = parser;
		}

		public ParsedBuildMessage Validate(bool forceAccept)
		{
			// The instantiation note is attached only on forced acceptance, and only when
			// ExpandMessage produced a valid location.
			if (forceAccept && _InstantiationChainHead.Location.IsValid)
				_AccumulatedMessage.Notes = new []{ new MessageNote(), _InstantiationChainHead };
			return _AccumulatedMessage;
		}

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string plainTextLine, out BuildCommand command, out int forceRecursion)
		{
			forceRecursion = 0;
			line = line.Replace('\t', ' ');

			// Until the underline has been seen, a code-like line is taken as the quote, and the
			// next one must be its underline.
			if (_ExpectedCodePrintState != IarCompilerState.Done && _Parser.BuildPatterns.GCC.PossibleCodeQuote.IsMatch(line))
			{
				switch (_ExpectedCodePrintState)
				{
					case IarCompilerState.Start:
						command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
						_ExpectedCodePrintState = IarCompilerState.Quoted;
						return FileAccessFlags.Read;

					case IarCompilerState.Quoted:
						command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
						if(_Parser.BuildPatterns.GCC.CodeQuoteUnderline.IsMatch(line))
						{
							_ExpectedCodePrintState = IarCompilerState.Done;
							return FileAccessFlags.Read;
						}
						else
						{
							// A second code-like line that is not an underline is rejected, with
							// forceRecursion set to 1.
							forceRecursion = 1;
							return FileAccessFlags.None;
						}
				}
			}

			string trimmedLine = line.Trim();
			// Blank lines are accepted with only the Write flag and change nothing.
			if (trimmedLine == "")
			{
				command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
				return FileAccessFlags.Write;
			}

			// Once an instantiation reference has started, every further line is added to it and
			// the parse is retried, instead of growing the body.
			if (_AccumulatedInstantiationStart != null)
			{
				_AccumulatedInstantiationStart += " " + trimmedLine;
				command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
				return ExpandMessage(resolver);
			}

			// After the message line, a line either starts an instantiation reference or is
			// appended to the body after a single space.
			if (_AccumulatedMessage.Body != null)
			{
				RegexMatch msg;
				if ((msg = _Parser.BuildPatterns.IAR.InstantiationStart.Match(trimmedLine)).Success)
				{
					command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
					_AccumulatedInstantiationStart = trimmedLine;
					return ExpandMessage(resolver);
				}

				command = new BuildCommand(line, _AccumulatedMessage.Severity, default(SourceLocation4));
				_AccumulatedMessage.Body += " " + trimmedLine;
				return FileAccessFlags.Read;
			}

			RegexMatch matchGroup;
			if((matchGroup = _Parser.BuildPatterns.IAR.CompilerMessage.Match(line)).Success)
			{
				// A message following a quote without its underline resets the quote state and
				// sets forceRecursion to 1, while still parsing the message.
				if(_ExpectedCodePrintState == IarCompilerState.Quoted)
				{
					forceRecursion = 1;
					_ExpectedCodePrintState = IarCompilerState.Start;
				}

				// Only the exact "Warning" maps to Warning; any other severity becomes Error. Line
				// numbers are stored 0-based, so 25 becomes 24.
				_AccumulatedMessage.MessageType = string.Equals(matchGroup.Groups[3].Value, "Warning") ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
				_AccumulatedMessage.Location = new SourceLocation4(resolver.ResolveFilePath(matchGroup.Groups[1].Value), int.Parse(matchGroup.Groups[2].Value) - 1, 0);
				// A trailing ':' is removed from group 4 before it is stored as FileName.
				_AccumulatedMessage.FileName = matchGroup.Groups[4].Value.TrimEnd(':');
				_AccumulatedMessage.Body = matchGroup.Groups[5].Value;
				plainTextLine = AppendExpandedMessage(_AccumulatedMessage);
				command = new BuildCommand(line, _AccumulatedMessage.Severity, _AccumulatedMessage.Location, matchGroup.Groups, 1, 1);
				return FileAccessFlags.Read | FileAccessFlags.Execute;
			}

			command = default(BuildCommand);
			return FileAccessFlags.None;
		}

		/// <summary>
		/// Tries the full form first, with its own file (group 3) and line (group 2), then the
		/// same-file form that reuses the message's file. Read|Write means a note was built. Read
		/// alone is returned while neither form matches, and the next line is appended and tried
		/// again.
		/// </summary>
		private FileAccessFlags ExpandMessage(PathResolver resolver)
		{
			RegexMatch msg;
			if ((msg = _Parser.BuildPatterns.IAR.InstantiationMessage.Match(_AccumulatedInstantiationStart ?? "")).Success)
			{
				_InstantiationChainHead = new MessageNote{ Symbol = msg.Groups[1].Value, Kind = NoteKind.RequiredFrom, Location = new SourceLocation4(resolver.ResolveFilePath(msg.Groups[3].Value), int.Parse(msg.Groups[2].Value) - 1, 0)};
				return FileAccessFlags.Read | FileAccessFlags.Write;
			}
			else if ((msg = _Parser.BuildPatterns.IAR.SameFileInstantiationMessage.Match(_AccumulatedInstantiationStart ?? "")).Success)
			{
				_InstantiationChainHead = new MessageNote{ Symbol = msg.Groups[1].Value, Kind = NoteKind.RequiredFrom, Location = new SourceLocation4(_AccumulatedMessage.Location.File, int.Parse(msg.Groups[2].Value) - 1, 0)};
				return FileAccessFlags.Read | FileAccessFlags.Write;
			}
			return FileAccessFlags.Read;
		}
	}

	/// <summary>
	/// Linker messages carry no source location. The first line gives severity, FileName and body,
	/// and continuation lines extend the body.
	/// </summary>
	class IarLinkerMatcher : IArgumentParser
	{
		IarMessageParser _Parser;
		ParsedBuildMessage _Result;
		public IarLinkerMatcher(IarMessageParser parser)
		{
			_Parser = parser;
		}

		public ParsedBuildMessage Validate(bool forceAccept)
		{
			return _Result;
		}

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string plainTextLine, out BuildCommand command, out int forceRecursion)
		{
			RegexMatch matchGroup = _Parser.BuildPatterns.IAR.LinkerMessage.Match(line);
			forceRecursion = 0;
			// Once the body is set, only continuation lines are taken; anything else ends the
			// message.
			if (_Result.Body != null) //Accumulating
			{
				if (_Parser.BuildPatterns.IAR.LinkerMessageContinuation.IsMatch(line))
				{
					_Result.Body += " " + line.Trim();
					command = new BuildCommand(line, _Result.Severity, default(SourceLocation4));
					return FileAccessFlags.Read;
				}
				else
				{
					command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
					return FileAccessFlags.None;
				}
			}
			
			if (matchGroup.Success)
			{
				_Result.MessageType = string.Equals(matchGroup.Groups[1].Value, "Warning") ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
				_Result.FileName = matchGroup.Groups[2].Value;
				_Result.Body = matchGroup.Groups[3].Value;
				command = new BuildCommand(line, _Result.Severity, default(SourceLocation4));
				return FileAccessFlags.Read | FileAccessFlags.Execute;
			}

			command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
			return FileAccessFlags.None;
		}
	}
}
