/*
 * Parses tokenized CMake script text into a tree of command, bracket, token and close-bracket
 * nodes, and writes that tree back out as text lines. ReadCommands tokenizes a file and calls
 * CommandNode.Parse repeatedly. CommandNode.Parse reads a name and then a bracket group, and
 * BracketNode.Parse calls ParseNext until it reaches a closing token, so nesting recurses through
 * these methods. Every parser shares one token enumerator and moves it past whatever it consumed.
 * Output goes through FormatWriter, and DetectStyle can infer the FormatOptions it uses from an
 * existing multi-line statement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dravidor;
using MeldeTia.Tools;

abstract class CMakeNode
{
	/// <summary>
	/// The first token of the element.
	/// </summary>
	public readonly TokenizerFactory.Token Begin;

	/// <summary>
	/// The last token of the element.
	/// </summary>
	public readonly TokenizerFactory.Token End;

	/// <summary>
	/// Set only through the protected setter, which the text-built TokenNode constructor uses;
	/// NeedsBreak reports it, and container nodes pass it upward.
	/// </summary>
	bool _ForceBreak;

	/// <summary>
	/// Re-generate the element as a string.
	/// </summary>
	public abstract void WriteTo(FormatWriter W);

	public TextRange Span => new TextRange(Begin.Start, End.End);

	public bool ForceBreak
	{
		get { return _ForceBreak; }
		protected set { _ForceBreak = value; }
	}

	public virtual bool NeedsBreak => ForceBreak;

	public virtual string Content => null;

	protected CMakeNode(TokenizerFactory.Token startToken, TokenizerFactory.Token endToken)
	{
		Begin = startToken;
		End = endToken;
	}

	static string Unquote(string text)
	{
		return JsonParser.Unquote(text);
	}

	public static string QuoteIfNeeded(string text)
	{
		if (string.IsNullOrEmpty(text))
			return "\"\"";
		// Wraps text in quotes when it contains whitespace, a separator, a bracket, a quote or a
		// backslash, and escapes backslashes and quotes inside; for example, a b becomes "a b",
		// while plain text is returned unchanged.
		if (text.IndexOfAny(new char[] { ' ', '\t', ';', '<', '>', '"', '\\', '(', ')' }) != -1)
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		return text;
	}

	public static CMakeNode ParseNext(IEnumerator<TokenizerFactory.Token> tokens)
	{
		// A token whose Line is null marks the end of the stream, and null is returned so callers
		// can stop.
		if (tokens.Current.Line == null)
			return null;

		if (tokens.Current.Kind == TokenizerFactory.TokenScanner.TokenKind.Bracket)
		{
			char firstChar = tokens.Current.Value.FirstOrDefault();
			// Closing brackets become CloseTokenNode so that BracketNode.Parse can see where its
			// group ends; any other bracket starts a nested group.
			if (firstChar == ')' || firstChar == ']' || firstChar == '>')
			{
				var closeToken = tokens.Current;
				tokens.MoveNext();
				return new CloseTokenNode(closeToken);
			}
			return BracketNode.Parse(tokens);
		}

		var token = tokens.Current;
		tokens.MoveNext();
		return new TokenNode(token);
	}

	public static IEnumerable<CommandNode> ReadCommands(string filePath, string[] lines = null)
	{
		if (lines == null)
			lines = File.ReadAllLines(filePath);

		var stream = TokenizerFactory.Tokenize(filePath, lines, 0);
		using (var tokens = stream.EnumerateTokens(0, true).GetEnumerator())
		{
			// An empty token stream yields no commands; otherwise the enumerator must already sit
			// on the first token before CommandNode.Parse runs.
			if (!tokens.MoveNext())
				yield break;

			// Ends when Parse returns null at the end of the stream; because this is an iterator,
			// a ParseException for malformed input is raised while the caller enumerates, not when
			// ReadCommands is called.
			for (;;)
			{
				var command = CommandNode.Parse(tokens);
				if (command == null)
					yield break;
				yield return command;
			}
		}
	}

	public class FormatWriter
	{
		public readonly FormatOptions Options;
		List<string> _Lines = new List<string>();
		StringBuilder _Current = new StringBuilder();
		public FormatWriter(FormatOptions options)
		{
			Options = options;
		}

		public void Write(string text)
		{
			_Current.Append(text);
		}
		/// <summary>
		/// Commits the pending line, then starts the next one with Options.Indent if set, otherwise
		/// with the indent argument.
		/// </summary>
		public void NewLine(string indent = "")
		{
			_Lines.Add(_Current.ToString());
			_Current.Length = 0;
			_Current.Append(Options.Indent ?? indent);
		}

		public void Space()
		{
			_Current.Append(" ");
		}
		public void Tab()
		{
			_Current.Append("\t");
		}

		/// <summary>
		/// A non-empty pending line is flushed first; an empty trailing line is dropped.
		/// </summary>
		public string[] GetLines()
		{
			if (_Current.Length > 0)
			{
				_Lines.Add(_Current.ToString());
				_Current.Length = 0;
			}
			return _Lines.ToArray();
		}
	}

	/// <summary>
	/// Describes how individual statements in CMake scripts are formatted.
	/// </summary>
	public class FormatOptions
	{
		/// <summary>
		/// Indentation for the lines after the start of the statement. If null, the indentation passed by the caller is used.
		/// </summary>
		public string Indent;
		public string SpaceBeforeParen;
		public string OpenPadding;
		/// <summary>
		/// Inserted before the closing parenthesis.
		/// </summary>
		public string ClosePadding;
		/// <summary>
		/// How many arguments to keep on the first line before starting a new line.
		/// </summary>
		public int FirstLineArgs = int.MaxValue;

		/// <summary>
		/// How many arguments to keep on each subsequent line.
		/// </summary>
		public int ArgsPerLine = int.MaxValue;
	}

	class ParseException : Exception
	{
		/// <summary>
		/// Turns the token's zero-based line and offset into one-based numbers for the message.
		/// </summary>
		public ParseException(string message, TokenizerFactory.Token token)
			: base(string.Format("{0}, line {1}, col {2}", message, token.LineNumber + 1, token.StartOffset + 1))
		{
		}
	}

	public class CommandNode : CMakeNode
	{
		public readonly string Name;
		public readonly List<CMakeNode> Arguments;

		public CommandNode(TokenizerFactory.Token nameToken, BracketNode arguments)
			: base(nameToken, arguments.End)
		{
			Name = nameToken.Value;
			// Only the bracket's inner items are kept; the closing bracket survives only as End.
			Arguments = arguments.Items.ToList();
		}

		public static CommandNode Parse(IEnumerator<TokenizerFactory.Token> tokens)
		{
			if (tokens.Current.Line == null)
				return null;

			if (tokens.Current.Kind != TokenizerFactory.TokenScanner.TokenKind.Identifier)
				throw new ParseException("Unexpected " + tokens.Current.Value, tokens.Current);

			var nameToken = tokens.Current;
			// The token after the name must open a bracket group, or BracketNode.Parse throws.
			if (!tokens.MoveNext())
				throw new ParseException("Unexpected end of file after token", nameToken);

			var arguments = BracketNode.Parse(tokens);
			return new CommandNode(nameToken, arguments);
		}

		public string ArgumentText => string.Join(" ", Arguments.Select(a => a.ToString()).ToArray());

		public override string ToString()
		{
			return Name + "(" + ArgumentText + ")";
		}

		public override void WriteTo(FormatWriter w)
		{
			w.Write(Name + w.Options.SpaceBeforeParen + "(" + w.Options.OpenPadding);
			// A FirstLineArgs of 0 falls back to ArgsPerLine, and a 0 there means no limit.
			int limit = w.Options.FirstLineArgs;
			if (limit == 0)
				limit = w.Options.ArgsPerLine;
			if (limit == 0)
				limit = int.MaxValue;

			int argsOnLine = 0;
			// If any argument is a quoted TokenNode, the quoted layout below replaces count-based
			// wrapping for the whole command.
			bool hasQuoted = Arguments.FirstOrDefault(a => (a as TokenNode)?.Quoted == true) != null;
			int breakUntil = 0;

			for (int i = 0; i < Arguments.Count; i++)
			{
				var arg = Arguments[i];
				// Token arguments with empty content are neither written nor counted.
				if (arg is TokenNode && string.IsNullOrEmpty(arg.Content))
					continue;

				// Arguments marked by breakUntil are each placed on their own line, indented by an
				// extra tab.
				if (i < breakUntil)
				{
					argsOnLine = 0;
					w.NewLine("\t");
					w.Tab();
				}
				else if (hasQuoted)
				{
					int previousArgsOnLine = argsOnLine;
					var tokenNode = arg as TokenNode;
					// A quoted token always starts a new line. Its ItemCount arguments, counted
					// from itself, are measured as value length plus one. For example, ItemCount 2
					// with values ab and cde gives 3 + 4 = 7. If the total exceeds the configured
					// limit, breakUntil = i + 3, so the next two arguments each get a line.
					if (tokenNode != null && tokenNode.Quoted)
					{
						argsOnLine = 0;
						if (tokenNode.ItemCount > 0)
						{
							int totalLength = 0;
							for (int j = 0; j < tokenNode.ItemCount && i + j < Arguments.Count; j++)
							{
								var item = Arguments[i + j] as TokenNode;
								if (item != null)
									totalLength += (item.Value?.Length + 1) ?? 0;
							}

							if (totalLength > HostHelpers.AppServices.AppSettings.CMake.CompositeStatementLimit)
								breakUntil = i + tokenNode.ItemCount + 1;
						}
						w.NewLine("\t");
					}
					else if (previousArgsOnLine > 0)
						w.Space();
				}
				else if (argsOnLine >= limit)
				{
					// After the first line fills, the limit switches to ArgsPerLine, again with 0
					// meaning unlimited.
					w.NewLine("");
					limit = w.Options.ArgsPerLine;
					if (limit == 0)
						limit = int.MaxValue;
					argsOnLine = 0;
				}
				else if (argsOnLine > 0)
					w.Space();

				arg.WriteTo(w);
				argsOnLine++;
			}

			w.Write(w.Options.ClosePadding + ")");
		}

		public FormatOptions DetectStyle()
		{
			try
			{
				// A statement on one line gets default options, which keep every argument on a
				// single line.
				if (ReferenceEquals(Begin.Line, End.Line))
					return new FormatOptions();

				var lineGroups = Arguments.Where(a => !a.ForceBreak).GroupBy(a => a.Begin.LineNumber);
				var result = new FormatOptions { FirstLineArgs = Arguments.Count(a => a.Begin.LineNumber == Begin.LineNumber) };
				// Indentation is taken from the source line after the one where the command
				// starts.
				result.Indent = SizeFormatter.ExtractIndentation(Begin.Line.Owner.GetLine(Begin.LineNumber + 1)?.Text);

				var otherLines = lineGroups.Where(g => g.Key != Begin.LineNumber).ToArray();
				// Example: two arguments on the command's first line and groups of 3 and 1 on
				// later lines give FirstLineArgs 2 and ArgsPerLine 3.
				if (otherLines.Length != 0)
					result.ArgsPerLine = otherLines.Max(g => g.Count());
				return result;
			}
			catch (Exception ex)
			{
				// Any failure is logged and null is returned, so callers must handle a null
				// result.
				Logger.BuildMessageLog.ReportException(ex, "failed to detect CMake statement style");
				return null;
			}
		}

		public override bool NeedsBreak
		{
			get
			{
				if (ForceBreak)
					return true;
				foreach (var arg in Arguments)
					if (arg.NeedsBreak)
						return true;
				return false;
			}
		}
	}

	public class TokenNode : CMakeNode
	{
		public TokenizerFactory.Token Token;
		string _Text;
		public bool Quoted;
		public int ItemCount;

		public void SetText(string text, bool quote)
		{
			if (quote)
				_Text = QuoteIfNeeded(text);
			else
				_Text = text;
		}

		public TokenNode(TokenizerFactory.Token token)
			: base(token, token)
		{
			Token = token;
		}

		/// <summary>
		/// Built from text rather than a source token, so Begin and End are default tokens;
		/// ForceBreak is set so containers report NeedsBreak.
		/// </summary>
		public TokenNode(string text, bool quote)
			: base(default(TokenizerFactory.Token), default(TokenizerFactory.Token))
		{
			ForceBreak = true;
			SetText(text, quote);
		}

		public override string ToString()
		{
			return _Text ?? Begin.Value;
		}

		public override string Content => Value;

		public override void WriteTo(FormatWriter w)
		{
			if (_Text != null)
				w.Write(_Text);
			else
				w.Write(Begin.Value);
		}

		/// <summary>
		/// Explicit text wins. Quoted and multiline strings are unquoted with JSON rules, and
		/// escaped quotes in other tokens are unescaped, for example a\"b becomes a"b.
		/// </summary>
		public string Value
		{
			get
			{
				if (_Text != null)
					return _Text;
				if (Begin.Kind == TokenizerFactory.TokenScanner.TokenKind.QuotedString || Begin.Kind == TokenizerFactory.TokenScanner.TokenKind.MultilineString)
					return Unquote(Begin.Value);
				if (Begin.Value?.Contains("\\\"") ?? false)
					return Begin.Value.Replace("\\\"", "\"");
				return Begin.Value;
			}
		}
	}

	public class CloseTokenNode : CMakeNode
	{
		public CloseTokenNode(TokenizerFactory.Token token)
			: base(token, token)
		{
		}

		public override void WriteTo(FormatWriter w)
		{
			w.Write(Begin.Value);
		}

		public override string ToString()
		{
			return Begin.Value;
		}
	}

	public class BracketNode : CMakeNode
	{
		public readonly CMakeNode[] Items;
		public readonly char OpenChar;

		public BracketNode(TokenizerFactory.Token openToken, TokenizerFactory.Token closeToken, CMakeNode[] items)
			: base(openToken, closeToken)
		{
			// Only the first character is kept, so "$<" gives '$'.
			OpenChar = openToken.Value[0];
			Items = items;
		}

		public override bool NeedsBreak
		{
			get
			{
				if (ForceBreak)
					return true;
				foreach (var item in Items)
					if (item.NeedsBreak)
						return true;
				return false;
			}
		}

		public static BracketNode Parse(IEnumerator<TokenizerFactory.Token> tokens)
		{
			if (tokens.Current.Kind != TokenizerFactory.TokenScanner.TokenKind.Bracket)
				throw new ParseException("Unexpected " + tokens.Current.Value, tokens.Current);

			string openText = tokens.Current.Value;
			char expectedClose;
			if (openText == "(")
				expectedClose = ')';
			else if (openText == "[")
				expectedClose = ']';
			else if (openText == "$<")
				expectedClose = '>';
			else
				throw new ParseException("Unexpected " + tokens.Current.Value, tokens.Current);

			var openToken = tokens.Current;
			if (!tokens.MoveNext())
				throw new ParseException("Unexpected end of file after token", openToken);

			var items = new List<CMakeNode>();
			CloseTokenNode closeNode = null;
			for (;;)
			{
				var node = ParseNext(tokens);
				// A null node means the stream ended before any closing token, which leaves
				// closeNode null and raises the error below.
				if (node is CloseTokenNode || node == null)
				{
					closeNode = node as CloseTokenNode;
					break;
				}
				items.Add(node);
			}

			if (closeNode == null)
				throw new ParseException("Could not find a closing bracket corresponding to '" + openText + "'", openToken);

			// Only the first character of the closing token is compared with the expected close
			// character.
			if (closeNode.End.Value.FirstOrDefault() != expectedClose)
				throw new ParseException(string.Format("Unexpected '{0}' (expected '{1}')", closeNode.End.Value, expectedClose), closeNode.End);

			return new BracketNode(openToken, closeNode.End, items.ToArray());
		}

		public override string ToString()
		{
			// Items are rejoined with single spaces, so the original spacing and line breaks are
			// not kept.
			return Begin.Value + string.Join(" ", Items.Select(i => i.ToString()).ToArray()) + End.Value;
		}

		public override void WriteTo(FormatWriter w)
		{
			w.Write(Begin.Value);
			bool first = true;
			foreach (var item in Items)
			{
				if (first)
					first = false;
				else
					w.Space();
				item.WriteTo(w);
			}
			w.Write(End.Value);
		}
	}
}
