/*
 * Recognizes CMake diagnostics in build output and turns them into build messages. Build inspects
 * the first line and returns a stateful matcher. A multi-line message matcher handles CMake
 * message headers, and a one-line matcher handles references to a CMake log. Following lines are
 * fed one by one to the message matcher's ParseArguments, which walks a small state machine that
 * gathers text lines and an optional call stack. Validate then assembles the result. A matcher
 * returns FileAccessFlags.None for any line it does not take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDB.Backend.AdvancedBuildLogs;

class CMakeMessageParser : BuildMessageParserBase, IOutputProvider
{
	/// <summary>
	/// Set to 100, below the 1000 used by the other parsers in these files.
	/// </summary>
	public int Priority => 100;
	public CMakeMessageParser(VisualGDB.Backend.RegularExpressionCollection.BuildMessageRegexes regexes) : base(regexes)
	{
	}
	/// <summary>
	/// The message patterns are checked before the see-also pattern, so a line matching both gets
	/// the multi-line matcher.
	/// </summary>
	public IArgumentParser Build(string line, BuildContext context)
	{
		if (BuildPatterns.CMake.Message.IsMatch(line) || BuildPatterns.CMake.GenericMessage.IsMatch(line))
			return new CMakeMessageMatcher(this);
		else if (BuildPatterns.CMake.SeeAlso.IsMatch(line))
			return new CMakeSeeAlsoMatcher(this);
		return null;
	}

	class CMakeMessageMatcher : IArgumentParser
	{
		CMakeMessageParser _Parser;
		enum CMakeMessageState
		{
			Start,
			Continuation,
			CallStack,
			Separator
		}
		/// <summary>
		/// Current step of the state machine. It starts at Start, the enum default, and advances as
		/// ParseArguments accepts lines.
		/// </summary>
		CMakeMessageState _ExpectedMessageLines;
		ParsedBuildMessage _Result;
		List<MessageNote> _CallStack = null;
		/// <summary>
		/// Stays null if neither the generic header nor any continuation line supplied text.
		/// </summary>
		string _Message = null;

		public CMakeMessageMatcher(CMakeMessageParser parser)
		{
			_Parser = parser;
		}

		public ParsedBuildMessage Validate(bool forceAccept)
		{
			// Falls back to a fixed hint when no text was collected, for example a located header
			// with no message lines after it.
			_Result.Body = _Message ?? "Unspecified CMake Error. Use 'Go to Build Log' command to investigate.";

			// The collected call stack is attached as notes only on forced acceptance; otherwise
			// Notes is left untouched.
			if(forceAccept)
				_Result.Notes = _CallStack?.ToArray();
			return _Result;
		}

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string plainTextLine, out BuildCommand command, out int forceRecursion)
		{
			forceRecursion = 0;
			command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));

			switch (_ExpectedMessageLines)
			{
				case CMakeMessageState.Start:
					RegexMatch msg;
					if ((msg = _Parser.BuildPatterns.CMake.Message.Match(line)).Success)
					{
						_Result.MessageType = (msg.Groups[1].Value == "Warning") ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
						_Result.Location = new SourceLocation4(resolver.ResolveFilePath(msg.Groups[3].Value), int.Parse(msg.Groups[4].Value) - 1, 0);

						// Strips surrounding parentheses and spaces, so " (foo) " becomes "foo".
						_Result.FileName = msg.Groups[5].Value.Trim('(', ')', ' ');
						command = new BuildCommand(line, _Result.Severity, _Result.Location, msg.Groups, 3, 1);
						_ExpectedMessageLines = CMakeMessageState.Continuation;
						return FileAccessFlags.Read | FileAccessFlags.Execute;
					}
					else if ((msg = _Parser.BuildPatterns.CMake.GenericMessage.Match(line)).Success)
					{
						_Result.MessageType = (msg.Groups[1].Value == "Warning") ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
						// The generic form carries no location, so its text becomes the start of
						// the message body.
						_Message = msg.Groups[3].Value;
						command = new BuildCommand(line, _Result.Severity, default(SourceLocation4));
						_ExpectedMessageLines = CMakeMessageState.Continuation;
						return FileAccessFlags.Read | FileAccessFlags.Execute;
					}
					else
					{
						return FileAccessFlags.None;
					}

				case CMakeMessageState.Continuation:
					if ((msg = _Parser.BuildPatterns.CMake.MessageLine.Match(line)).Success)
					{
						// Continuation lines are trimmed and joined with single spaces into one
						// body.
						if (_Message == null)
							_Message = line.Trim();
						else
							_Message = _Message + " " + line.Trim();
						command = new BuildCommand(line, _Result.Severity, default(SourceLocation4));
						return FileAccessFlags.Read;
					}
					else if(_Parser.BuildPatterns.CMake.CallStackStart.IsMatch(line))
					{
						_ExpectedMessageLines = CMakeMessageState.CallStack;
						return FileAccessFlags.Read;
					}
					else if (line.Trim() == "")
					{
						_ExpectedMessageLines = CMakeMessageState.Separator;
						return FileAccessFlags.Read;
					}
					else
					{
						return FileAccessFlags.None;
					}

				case CMakeMessageState.Separator:
					if (_Parser.BuildPatterns.CMake.MessageLine.IsMatch(line) || _Parser.BuildPatterns.CMake.CallStackStart.IsMatch(line))
					{
						_ExpectedMessageLines = CMakeMessageState.Continuation;
						// After switching back to Continuation, the same line is processed again,
						// so it is appended or opens the call stack as usual.
						return ParseArguments(line, ref context, resolver, ref plainTextLine, out command, out forceRecursion);
					}
					// Any other line after a blank line ends the message, and forceRecursion is
					// set to 1 alongside the rejection.
					forceRecursion = 1;
					return FileAccessFlags.None;

				case CMakeMessageState.CallStack:
					if ((msg = _Parser.BuildPatterns.CMake.CallStackEntry.Match(line)).Success)
					{
						if (_CallStack == null)
							_CallStack = new List<MessageNote>();
						// Each stack entry becomes a note. The symbol comes from group 3 trimmed
						// of parentheses and spaces, the file from group 1, and the line from
						// group 2, converted to 0-based.
						var newEntry = new MessageNote { Symbol = msg.Groups[3].Value.Trim('(', ')', ' ') };
						newEntry.Location = new SourceLocation4(resolver.ResolveFilePath(msg.Groups[1].Value), int.Parse(msg.Groups[2].Value) - 1, 0);
						command = new BuildCommand(line, UpdateMode.Auto, newEntry.Location, msg.Groups, 1, 1);
						_CallStack.Add(newEntry);
						return FileAccessFlags.Read;
					}
					else
					{
						// There is no way back from CallStack; the first line that is not an entry
						// is rejected.
						return FileAccessFlags.None;
					}
			}

			return FileAccessFlags.None;
		}
	}

	/// <summary>
	/// Handles a single line pointing at a CMake log file. Every matching line replaces the
	/// previous result.
	/// </summary>
	class CMakeSeeAlsoMatcher : IArgumentParser
	{
		private CMakeMessageParser _Parser;

		ParsedBuildMessage _Result;

		public CMakeSeeAlsoMatcher(CMakeMessageParser parser)
		{
			_Parser = parser;
		}

		public ParsedBuildMessage Validate(bool forceAccept)
		{
			return _Result;
		}

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string plainTextLine, out BuildCommand command, out int forceRecursion)
		{
			RegexMatch msg = _Parser.BuildPatterns.CMake.SeeAlso.Match(line);
			forceRecursion = 0;
			if(!msg.Success)
			{
				command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
				return FileAccessFlags.None;
			}
			_Result = new ParsedBuildMessage
			{
				Location = new SourceLocation4(resolver.ResolveFilePath(msg.Groups[1].Value), 0, 0),
				Body = "See CMake Log for more details",
				MessageType = ParsedBuildMessageType.Note
			};
			command = new BuildCommand(line, UpdateMode.Auto, _Result.Location, msg.Groups, 1, 1);

			return FileAccessFlags.Read | FileAccessFlags.Write | FileAccessFlags.Execute;
		}
	}
}
