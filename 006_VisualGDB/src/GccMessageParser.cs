/*
 * Parses GCC-style diagnostics together with the lines around them. GccMessageContext lives in the
 * shared ParseContext passed by reference. It collects inclusion locations and scope notes that
 * arrive before a message, while each GccMessageMatcher owns one diagnostic. When the matcher
 * reads the message line, it takes over both collected lists and clears them, then accepts the
 * quoted source line and underline that follow. "required from" lines add further notes to the
 * matcher's own chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDB.Backend.AdvancedBuildLogs;

class GccMessageParser : BuildMessageParserBase, IOutputProvider
{
	public int Priority => 1000;
	public GccMessageParser(VisualGDB.Backend.RegularExpressionCollection.BuildMessageRegexes regexes) : base(regexes)
	{
	}
	public static SourceLocation4 ParseLocation(MatchGroup[] groups, PathResolver resolver, int fileGroup, int baseGroup=0)
	{
		int line = 0, column = 0;
		var lineText = groups[fileGroup + baseGroup + 1];
		if (lineText.Length > 0)
			int.TryParse(lineText.Value.TrimStart(':'), out line);
		var colText = groups[fileGroup + baseGroup + 2];
		if (colText.Length > 0)
			int.TryParse(colText.Value.TrimStart(':'), out column);
		return new SourceLocation4(resolver.ResolveFilePath(groups[fileGroup].Value), line - 1, column - 1);
	}
	public IArgumentParser Build(string line, BuildContext context)
	{
		// A matcher can start at an inclusion or scope line as well as at the message itself,
		// because those lines are gathered before the message.
		if (BuildPatterns.GCC.DetailedMessage.IsMatch(line) || BuildPatterns.GCC.InclusionMessage.IsMatch(line) || BuildPatterns.GCC.DisambiguationMessage.IsMatch(line))
			return new GccMessageMatcher(this);
		return null;
	}

	class GccMessageContext : ParseContext
	{
		public enum GccContextKind
		{
			None,
			Inclusion,
			Disambiguation
		}
		/// <summary>
		/// Kind of the previous line seen by Process. A list restarts whenever a run of lines of
		/// the same kind is broken.
		/// </summary>
		GccContextKind _ExpectedCodePrintState;
		public GccContextKind Process(GccMessageParser parser, PathResolver resolver, string line, ref string plainTextLine, out BuildCommand command)
		{
			RegexMatch msg;
			if ((msg = parser.BuildPatterns.GCC.InclusionMessage.Match(line)).Success)
			{
				// The first inclusion line after any other kind of line starts a new inclusion
				// chain and also drops scope notes collected before it.
				if(_ExpectedCodePrintState != GccContextKind.Inclusion || InclusionLocations == null)
				{
					InclusionLocations = new List<SourceLocation4>();
					AdditionalChainHead = null;
				}
				var loc = GccMessageParser.ParseLocation(msg.Groups, resolver, 2, 0);
				InclusionLocations.Add(loc);
				plainTextLine = BuildMessageParserBase.CreateLineAnnotation(ParsedBuildMessageType.Note, loc, "included from here");
				command = new BuildCommand(line, UpdateMode.Auto, loc, msg.Groups, 2, 2);
				return _ExpectedCodePrintState = GccContextKind.Inclusion;
			}
			else if ((msg = parser.BuildPatterns.GCC.DisambiguationMessage.Match(line)).Success)
			{
				// Scope notes keep accumulating across consecutive scope lines and restart after
				// any other kind of line.
				if (_ExpectedCodePrintState != GccContextKind.Disambiguation || AdditionalChainHead == null)
					AdditionalChainHead = new List<MessageNote>();
				var loc = GccMessageParser.ParseLocation(msg.Groups, resolver, 1, 0);
				var newEntry = new MessageNote
				{
					Location = loc,
					Detail = msg.Groups[4].Value,
					Symbol = msg.Groups[5].Value,
					Kind = NoteKind.InOperator
				};

				AdditionalChainHead.Add(newEntry);
				plainTextLine = BuildMessageParserBase.CreateLineAnnotation(ParsedBuildMessageType.Note, loc, "In " + newEntry.Detail + " '" + newEntry.Symbol + "'");
				command = new BuildCommand(line, UpdateMode.Auto, loc, msg.Groups, 2, 1);
				return _ExpectedCodePrintState = GccContextKind.Disambiguation;
			}
			// Any other line breaks both runs, so the next inclusion or scope line starts a fresh
			// list.
			_ExpectedCodePrintState = GccContextKind.None;
			command = default(BuildCommand);
			return _ExpectedCodePrintState;
		}

		/// <summary>
		/// Clears only the list for the given kind; None clears nothing.
		/// </summary>
		public void Reset(GccContextKind state)
		{
			if (state == GccContextKind.Disambiguation)
				AdditionalChainHead = null;
			else if (state == GccContextKind.Inclusion)
				InclusionLocations = null;
		}
	}

	class GccMessageMatcher : IArgumentParser
	{
		ParsedBuildMessage _Result;
		GccMessageParser _Parser;
		enum GccMatcherState
		{
			None,
			Quote,
			Underline,
			Detail
		}
		GccMatcherState _ExpectedCodePrintState;

		/// <summary>
		/// Notes for this message: scope notes taken from the context, followed by "required from"
		/// entries in the order they were read.
		/// </summary>
		List<MessageNote> _AdditionalChain;

		public GccMessageMatcher(GccMessageParser parser)
		{
			_Parser = parser;
		}

		public ParsedBuildMessage Validate(bool forceAccept)
		{
			if(forceAccept)
				_Result.Notes = _AdditionalChain?.ToArray();

			return _Result;
		}

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string plainTextLine, out BuildCommand command, out int forceRecursion)
		{
			// The context is created here on first use and written back through the ref parameter,
			// so later lines and matchers share it.
			GccMessageContext fileInfo = context as GccMessageContext;
			if(fileInfo == null)
				context = fileInfo = new GccMessageContext();

			forceRecursion = 0;
			// Once a message has been read, a line that looks like quoted code is taken as the
			// source quote, and the next such line as its underline.
			if(_ExpectedCodePrintState != GccMatcherState.None && _Parser.BuildPatterns.GCC.PossibleCodeQuote.IsMatch(line))
			{
				switch (_ExpectedCodePrintState)
				{
					case GccMatcherState.Quote:
						command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
						_ExpectedCodePrintState = GccMatcherState.Underline;
						return FileAccessFlags.Read;

					case GccMatcherState.Underline:
						command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
						if (_Parser.BuildPatterns.GCC.CodeQuoteUnderline.IsMatch(line))
						{
							// The matcher stays in Underline, so later underline-shaped lines are
							// accepted too.
							return FileAccessFlags.Read | FileAccessFlags.Write;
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

			var state = fileInfo.Process(_Parser, resolver, line, ref plainTextLine, out command);
			if (state != GccMessageContext.GccContextKind.None)
			{

				// An inclusion or scope line arriving after this matcher has its message is
				// refused. The list just extended is cleared and None is returned.
				if (_ExpectedCodePrintState != GccMatcherState.None)
				{
					fileInfo.Reset(state);
					command = default(BuildCommand);
					return FileAccessFlags.None;
				}
				return FileAccessFlags.Read;
			}

			RegexMatch msg;
			if ((msg = _Parser.BuildPatterns.GCC.DetailedMessage.Match(line)).Success)
			{
				// A second message line is rejected, so each matcher holds one diagnostic.
				if (_ExpectedCodePrintState != GccMatcherState.None)
				{
					command = default(BuildCommand);
					return FileAccessFlags.None;
				}

				_Result.MessageType = BuildMessageParserBase.ParseType(msg.Groups[4].Value);
				_Result.Location = GccMessageParser.ParseLocation(msg.Groups, resolver, 1, 0);
				_Result.Body = msg.Groups[5].Value;
				// Inclusion locations and scope notes gathered earlier move into this message and
				// are then cleared from the context, so they do not attach to the next diagnostic.
				// Scope notes go in front of any "required from" entries already read.
				_Result.Locations = fileInfo.InclusionLocations?.ToArray();
				if (_AdditionalChain != null && fileInfo.AdditionalChainHead != null)
					_AdditionalChain.InsertRange(0, fileInfo.AdditionalChainHead);
				else
					_AdditionalChain = fileInfo.AdditionalChainHead?.ToList();
				fileInfo.Reset(GccMessageContext.GccContextKind.Inclusion);
				fileInfo.Reset(GccMessageContext.GccContextKind.Disambiguation);
				// A trailing bracketed code is split off. "unused variable [-Wunused-variable]"
				// gives ErrorCode "-Wunused-variable" and, after trimming, Body "unused variable".
				if (_Result.Body.EndsWith("]"))
				{
					int groupStart = _Result.Body.LastIndexOf('[');
					if(groupStart != -1)
					{
						_Result.ErrorCode = _Result.Body.Substring(groupStart + 1, _Result.Body.Length - groupStart - 2);
						_Result.Body = _Result.Body.Substring(0, groupStart);
					}
				}
				_Result.Body = _Result.Body.Trim();

				_ExpectedCodePrintState = GccMatcherState.Quote;
				command = new BuildCommand(line, _Result.Severity, _Result.Location, msg.Groups, 1, 2);
				plainTextLine = BuildMessageParserBase.CreateLineAnnotation(_Result.MessageType, _Result.Location, _Result.Body);
				return FileAccessFlags.Read | FileAccessFlags.Execute;
			}
			else if((msg = _Parser.BuildPatterns.GCC.RequiredFromMessage.Match(line)).Success)
			{
				// These lines are accepted before or after the message line and appended in order.
				// Scope notes are put in front of them when the message line arrives.
				if (_AdditionalChain == null)
					_AdditionalChain = new List<MessageNote>();

				var loc = GccMessageParser.ParseLocation(msg.Groups, resolver, 1, 0);
				var newEntry = new MessageNote
				{
					Location = loc,
					Symbol = msg.Groups[5].Value,
					Kind = NoteKind.RequiredFrom,
				};

				_AdditionalChain.Add(newEntry);
				plainTextLine = BuildMessageParserBase.CreateLineAnnotation(ParsedBuildMessageType.Note, loc, "required from '" + newEntry.Symbol + "'");
				command = new BuildCommand(line, UpdateMode.Auto, loc, msg.Groups, 1, 2);
				return FileAccessFlags.Read;
			}
			else
			{
				command = default(BuildCommand);
				return FileAccessFlags.None;
			}
		}
	}
}
