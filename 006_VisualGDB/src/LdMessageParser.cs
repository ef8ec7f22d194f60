/*
 * Parses ld linker diagnostics from build output. Build returns LdMessageSequence for lines with
 * the linker prefix, LdFallbackErrorParser for lines matching the fallback error pattern, and null
 * otherwise. The sequence parser reuses the first-line match from Build and takes a location,
 * severity and body from each line. It collects disambiguation lines and first-defined-here
 * references as notes and attaches them when Validate is called with complete set. The fallback
 * parser reports the line it gets as an error, with a location when the location rule finds one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB.Backend.AdvancedBuildLogs;
using static VisualGDB.Backend.RegularExpressionCollection;

internal class LdMessageParser : BuildMessageParserBase, IOutputProvider
{
	public int Priority => 1000;

	public LdMessageParser(BuildMessageRegexes regexes)
		: base(regexes)
	{
	}

	public IArgumentParser Build(string line, BuildContext context)
	{
		RegexMatch match = BuildPatterns.LD.LineWithLDPrefix.Match(line);
		if (match.Success)
			return new LdMessageSequence(this, line, match);

		match = BuildPatterns.LD.FallbackError.Match(line);
		if (match.Success)
			return new LdFallbackErrorParser(this);

		return null;
	}

	private class LdMessageSequence : IArgumentParser
	{
		private LdMessageParser _Owner;
		private string _FirstLine;
		private RegexMatch _FirstMatch;
		private bool _PrefixSeen;
		private ParsedBuildMessage _Message;
		/// <summary>
		/// Created by the first note, so Validate gives null Notes when no note was seen.
		/// </summary>
		private List<MessageNote> _Notes;

		public LdMessageSequence(LdMessageParser owner, string firstLine, RegexMatch firstMatch)
		{
			_Owner = owner;
			_FirstLine = firstLine;
			_FirstMatch = firstMatch;
		}

		/// <summary>
		/// Notes are copied only when complete is true; calls with false return the message with
		/// whatever Notes it already holds.
		/// </summary>
		public ParsedBuildMessage Validate(bool complete)
		{
			if (complete)
				_Message.Notes = _Notes?.ToArray();
			return _Message;
		}

		private bool TryParseLocation(string text, PathResolver resolver, int offset, out SourceLocation4 location, out int highlightStart, out int highlightLength, out string body)
		{
			// Tries the plain location pattern first, then the object-file variant, whose groups
			// sit one index later; groupBase keeps the indices aligned, so the body is group 6 in
			// the first pattern and group 7 in the second.
			RegexMatch match = _Owner.BuildPatterns.LD.MessageWithLocation.Match(text);
			int groupBase = 0;
			if (!match.Success)
			{
				match = _Owner.BuildPatterns.LD.MessageWithObjectFileLocation.Match(text);
				groupBase = 1;
			}

			if (!match.Success)
			{
				location = default(SourceLocation4);
				highlightStart = highlightLength = 0;
				body = null;
				return false;
			}

			location = GccMessageParser.ParseLocation(match.Groups, resolver, groupBase + 1, 1);
			// The highlight spans from the start of the location group to the end of group 5: if
			// group 1 starts at 0 and group 5 ends at 18, the length is 18. The start is shifted
			// by offset because text is a suffix of the full line.
			highlightLength = match.Groups[groupBase + 5].Index + match.Groups[groupBase + 5].Length - match.Groups[groupBase + 1].Index;
			highlightStart = offset + match.Groups[groupBase + 1].Index;
			body = match.Groups[groupBase + 6].Value;
			return true;
		}

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string text, out BuildCommand command, out int lineOffset)
		{
			lineOffset = 0;
			command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));

			RegexMatch match;
			// For the exact first line, the match saved by Build is taken once and cleared
			// atomically, so a later identical line is matched afresh.
			if (_FirstLine == line && _FirstMatch != null)
				match = Interlocked.Exchange(ref _FirstMatch, null);
			else
				match = _Owner.BuildPatterns.LD.LineWithLDPrefix.Match(line);

			int offset = 0;
			// Lines are rejected until a prefixed line has arrived; only that first line is parsed
			// from the group 3 index, and later lines are parsed from column 0.
			if (!_PrefixSeen)
			{
				if (!match.Success)
				{
					command = default(BuildCommand);
					return FileAccessFlags.None;
				}

				_PrefixSeen = true;
				offset = match.Groups[3].Index;
			}

			string body;
			// The out arguments write the location, highlight start and highlight length straight
			// into the command's UrlApproxPoint, Location and HyperlinkLength fields; a line
			// without a recognizable location becomes a note whose body is the rest of the line.
			if (!TryParseLocation(line.Substring(offset), resolver, offset, out command.UrlApproxPoint, out command.Location, out command.HyperlinkLength, out body))
			{
				_Message.MessageType = ParsedBuildMessageType.Note;
				_Message.Body = line.Substring(offset);
				return FileAccessFlags.Read | FileAccessFlags.Write | FileAccessFlags.Execute;
			}

			// A disambiguation line only adds a context note and sets its own display text; the
			// message's severity and body stay as they were.
			if (TryHandleDisambiguation(body, ref text, command.UrlApproxPoint))
				return FileAccessFlags.Read;

			// A first-defined-here body is split: group 1 becomes the body and group 2 is parsed
			// as a separate location.
			if ((match = _Owner.BuildPatterns.LD.FirstDefinedHereMessage.Match(body)).Success)
			{
				string definitionText = match.Groups[2].Value;
				body = match.Groups[1].Value;

				SourceLocation4 definitionLocation;
				int definitionStart, definitionLength;
				string definitionBody;
				if (TryParseLocation(definitionText, resolver, 0, out definitionLocation, out definitionStart, out definitionLength, out definitionBody))
				{
					// If this is the first note, the list starts with a plain note at the current
					// line's location, ahead of the definition note.
					if (_Notes == null)
						_Notes = new List<MessageNote> { new MessageNote { Location = command.UrlApproxPoint } };

					_Notes.Add(new MessageNote { Location = definitionLocation, Kind = NoteKind.Definition, Symbol = "here" });
				}
			}

			// Severity comes from the body: the error pattern is checked before the warning
			// pattern, and a body matching neither becomes a note.
			if (_Owner.BuildPatterns.LD.Error.Match(body).Success)
				_Message.MessageType = ParsedBuildMessageType.Error;
			else if (_Owner.BuildPatterns.LD.Warning.Match(body).Success)
				_Message.MessageType = ParsedBuildMessageType.Warning;
			else
				_Message.MessageType = ParsedBuildMessageType.Note;

			command.Defaults = _Message.Severity;
			_Message.Location = command.UrlApproxPoint;
			_Message.Body = body;
			text = FormatParsedMessage(_Message);
			return FileAccessFlags.Read | FileAccessFlags.Write | FileAccessFlags.Execute;
		}

		private bool TryHandleDisambiguation(string body, ref string text, SourceLocation4 location)
		{
			RegexMatch match = _Owner.BuildPatterns.LD.DisambiguationMessage.Match(body);
			if (match.Success)
			{
				if (_Notes == null)
					_Notes = new List<MessageNote>();

				MessageNote note = new MessageNote { Location = location, Detail = match.Groups[1].Value, Symbol = match.Groups[2].Value, Kind = NoteKind.Context };
				_Notes.Add(note);
				// The display text is built as In <detail> '<symbol>' from groups 1 and 2.
				text = FormatMessage(ParsedBuildMessageType.Note, location, "In " + note.Detail + " '" + note.Symbol + "'");
				return true;
			}

			return false;
		}
	}

	private class LdFallbackErrorParser : IArgumentParser
	{
		private LdMessageParser _Owner;
		private ParsedBuildMessage _Message;

		public LdFallbackErrorParser(LdMessageParser owner)
		{
			_Owner = owner;
		}

		public ParsedBuildMessage Validate(bool complete) => _Message;

		public FileAccessFlags ParseArguments(string line, ref ParseContext context, PathResolver resolver, ref string text, out BuildCommand command, out int lineOffset)
		{
			// On a match, group 4 is the body and the location comes from the groups from 1
			// onward; otherwise the whole line is the body with no location. Either way the
			// message is an error and replaces any earlier one from this parser.
			RegexMatch match = _Owner.BuildPatterns.LD.FallbackLocationRule.Match(line);
			lineOffset = 0;

			if (match.Success)
			{
				SourceLocation4 location = GccMessageParser.ParseLocation(match.Groups, resolver, 1, 0);
				command = new BuildCommand(line, UpdateMode.Manual, location, match.Groups, 1, 2);
				_Message = new ParsedBuildMessage { Location = location, MessageType = ParsedBuildMessageType.Error, Body = match.Groups[4].Value };
			}
			else
			{
				command = new BuildCommand(line, UpdateMode.Manual, default(SourceLocation4));
				_Message = new ParsedBuildMessage { MessageType = ParsedBuildMessageType.Error, Body = line };
			}

			return FileAccessFlags.Read | FileAccessFlags.Write | FileAccessFlags.Execute;
		}
	}
}
