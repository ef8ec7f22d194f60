/*
 * Turns one line of text at a time into editor token records: the tokenizer splits the line, each
 * token gets a category, color index and trigger flags, and symbol data from the session can
 * override the color. State between lines travels in an int whose top byte holds the tokenizer
 * kind and whose bit 0 marks a line with a reference. Whether a document is tokenized as C++ is
 * decided once per document object and cached under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa;

/// <summary>Splits source lines into tokens and assigns colors, categories and editor triggers to them.</summary>
internal class SyntaxTokenSource : TokenSourceBase, ITokenSource
{
	/// <summary>
	/// Token kinds from 12 to 212 inclusive are colored as character literals.
	/// </summary>
	const int FirstExtendedLiteralKind = 12;
	const int LastExtendedLiteralKind = 212;

	private readonly Tokenizer tokenizer;
	private readonly CppLanguageEngine engine;
	private readonly string[] specialCommentPrefixes;
	/// <summary>
	/// Reserved words starting with '#', except "#not_keyword" and "#defined".
	/// </summary>
	public readonly IEnumerable<string> preprocessorDirectives;
	/// <summary>
	/// Cache key for currentDocumentIsCpp; both fields are guarded by syncRoot because several
	/// callers may classify at once.
	/// </summary>
	private object currentDocument;
	private bool currentDocumentIsCpp;
	private object syncRoot = new object();

	public SyntaxTokenSource(CppLanguageEngine engine)
	{
		this.engine = engine;
		// A null setting yields one empty prefix, which the comment check ignores.
		specialCommentPrefixes = (engine.Settings.Comments.SpecialCommentPrefixes ?? "").Split(';');
		string reservedWords = engine.GetReservedWordsText();
		List<string> directives = new List<string>();
		if (reservedWords != null)
		{
			foreach (string word in reservedWords.Split('\n'))
			{
				if (word != "#not_keyword" && word != "#defined" && word.StartsWith("#"))
					directives.Add(word);
			}
		}
		preprocessorDirectives = directives;
		tokenizer = new Tokenizer(reservedWords, true);
	}

	/// <summary>
	/// The kind sits in the top byte, so a state of 0x05000001 gives kind 5.
	/// </summary>
	internal static Tokenizer.TokenKind GetTokenKind(int state)
	{
		return (Tokenizer.TokenKind)(state >> 24);
	}

	/// <summary>
	/// Starts from the default kind and discards the resulting kind; TokenizeWithKind lets a caller
	/// carry it across lines.
	/// </summary>
	public Tokenizer.Token[] Tokenize(string text, bool isCpp = true)
	{
		Tokenizer.TokenKind kind = Tokenizer.TokenKind.Default;
		return tokenizer.Tokenize(text, ref kind, isCpp);
	}

	public Tokenizer.Token[] TokenizeWithKind(string text, ref Tokenizer.TokenKind kind, bool isCpp = true)
	{
		return tokenizer.Tokenize(text, ref kind, isCpp);
	}

	/// <summary>
	/// Classifies one line and updates state for the next one. Line -1 means no real line, which
	/// skips the reference lookup.
	/// </summary>
	public IEnumerable<TokenInfo> ClassifyTokens(SourceFile file, int line, string text, ref int state, ParseContext context, bool isWatchLine)
	{
		SourceFileSession session = context as SourceFileSession;
		bool isCpp;
		lock (syncRoot)
		{
			object document = file != null ? file.Document : null;
			// Rechecked only when the document changes: ".h" follows session.IsBuiltDirectly when
			// a session exists, ".c" is C, and anything else, including ".h" without a session, is
			// C++. Extensions are compared case-insensitively.
			if (currentDocument != document)
			{
				currentDocument = document;
				string path = file != null ? file.GetFilePath() : null;
				if (path != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(path), ".h") == 0 && session != null)
					currentDocumentIsCpp = session.IsBuiltDirectly;
				else if (path != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(path), ".c") == 0)
					currentDocumentIsCpp = false;
				else
					currentDocumentIsCpp = true;
			}
			isCpp = currentDocumentIsCpp;
		}

		bool hasReference = false;
		if (session != null && line != -1)
			hasReference = session.HasReferenceAt(line);

		// Continues from the kind left by the previous line.
		Tokenizer.TokenKind kind = GetTokenKind(state);
		Tokenizer.Token[] tokens = tokenizer.Tokenize(text, ref kind, isCpp);
		bool suggestWhileTyping = engine.Settings.CodeCompletion.SuggestNamesWhileTyping;
		bool highlightReferences = engine.Settings.BracketHighlight.HighlightSameVariableReferences;

		bool inIfDirective = false;
		// True when the first token is a directive whose text ends in "if", such as #if, #elif or
		// #endif; it lets "defined" be colored as a keyword.
		if (tokens != null && tokens.Length != 0 && tokens[0].Kind == Tokenizer.TokenKind.Preprocessor)
		{
			try
			{
				if (text.Substring(tokens[0].Start, tokens[0].GetLength()).EndsWith("if"))
					inIfDirective = true;
			}
			catch { }
		}

		List<TokenInfo> result = new List<TokenInfo> { Capacity = tokens.Length };
		bool lastIsAssignment = false;

		for (int i = 0; i < tokens.Length; i++)
		{
			TokenInfo info = new TokenInfo();
			info.StartIndex = tokens[i].Start;
			// EndIndex is inclusive, hence End - 1.
			info.EndIndex = tokens[i].End - 1;
			info.State = (int)tokens[i].Kind << 24;
			// Only the value from the last token matters after the loop; it is true for a lone '='
			// operator.
			lastIsAssignment = tokens[i].Kind == Tokenizer.TokenKind.Operator && tokens[i].GetLength() == 1 && tokens[i].Start < text.Length && text[tokens[i].Start] == '=';

			Tokenizer.TokenKind effectiveKind = tokens[i].Kind;
			if ((int)tokens[i].Kind >= FirstExtendedLiteralKind && (int)tokens[i].Kind <= LastExtendedLiteralKind)
				effectiveKind = Tokenizer.TokenKind.CharLiteral;

			bool useDefaultCategory = false;
			switch (effectiveKind)
			{
				// Comments use color 3, or 31 when they start with any non-empty special prefix.
				case Tokenizer.TokenKind.Comment:
					info.Category = TokenCategory.Comment;
					info.ColorIndex = 3;
					try
					{
						string comment = text.Substring(tokens[i].Start, tokens[i].GetLength());
						foreach (string prefix in specialCommentPrefixes)
						{
							if (!string.IsNullOrEmpty(prefix) && comment.StartsWith(prefix))
								info.ColorIndex = 31;
						}
					}
					catch { }
					break;

				case Tokenizer.TokenKind.String:
				case Tokenizer.TokenKind.CharLiteral:
					info.Category = TokenCategory.Literal;
					info.ColorIndex = 4;
					break;

				// Single characters such as '"', '<' or '\' and pairs such as "<>" or "/>" raise
				// the MemberSelect trigger in include paths.
				case Tokenizer.TokenKind.IncludePath:
					info.Category = TokenCategory.Literal;
					info.ColorIndex = 4;
					if (tokens[i].GetLength() == 1)
					{
						switch (text[tokens[i].Start])
						{
							case '"':
							case '/':
							case '<':
							case '>':
							case '\\':
								info.Triggers |= TokenColor.MemberSelect;
								break;
						}
					}
					else if (tokens[i].GetLength() == 2)
					{
						string pair = text.Substring(tokens[i].Start, 2);
						if (pair == "<>" || pair == "\"\"" || pair == "/\"" || pair == "/>")
							info.Triggers |= TokenColor.MemberSelect;
					}
					break;

				// Control-flow keywords get MatchBraces.
				case Tokenizer.TokenKind.Keyword:
					info.Category = TokenCategory.Keyword;
					info.ColorIndex = 2;
					try
					{
						string keyword = text.Substring(tokens[i].Start, tokens[i].GetLength());
						if (keyword == "break" || keyword == "continue" || keyword == "for" || keyword == "do" || keyword == "while" ||
							keyword == "if" || keyword == "else" || keyword == "switch" || keyword == "case" || keyword == "default")
							info.Triggers |= TokenColor.MatchBraces;
					}
					catch { }
					break;

				// Every directive raises MemberSelect; MatchBraces is added when ParseDirective
				// returns a nonzero value.
				case Tokenizer.TokenKind.Preprocessor:
					info.Category = TokenCategory.Keyword;
					info.ColorIndex = 30;
					info.Triggers |= TokenColor.MemberSelect;
					try
					{
						if ((int)DirectiveUtilities.ParseDirective(text.Substring(tokens[i].Start, tokens[i].GetLength())) != 0)
							info.Triggers |= TokenColor.MatchBraces;
					}
					catch { }
					break;

				// All delimiters get MatchBraces; '(' and '<' start parameters and also raise
				// MemberSelect while suggesting, and ')' ends them.
				case Tokenizer.TokenKind.Delimiter:
					info.Triggers |= TokenColor.MatchBraces;
					try
					{
						string delimiter = text.Substring(tokens[i].Start, tokens[i].GetLength());
						if (delimiter == "(" || delimiter == "<")
						{
							if (suggestWhileTyping)
								info.Triggers |= TokenColor.MemberSelect;
							info.Triggers |= TokenColor.ParameterStart;
						}
						else if (delimiter == ")")
							info.Triggers |= TokenColor.ParameterEnd;
					}
					catch { }
					useDefaultCategory = true;
					break;

				// ".", "->" and "::" raise MemberSelect; ',' raises ParameterNext except on watch
				// lines.
				case Tokenizer.TokenKind.Operator:
					try
					{
						string op = text.Substring(tokens[i].Start, tokens[i].GetLength());
						if (op == "." || op == "->" || op == "::")
							info.Triggers |= TokenColor.MemberSelect;
						else if (op == "," && !isWatchLine)
							info.Triggers |= TokenColor.ParameterNext;
					}
					catch { }
					info.Category = TokenCategory.Text;
					info.ColorIndex = 5;
					break;

				case Tokenizer.TokenKind.Identifier:
				case Tokenizer.TokenKind.QualifiedIdentifier:
					// The suggestion trigger is suppressed after a declaration keyword (only when
					// there is no session or it is built directly), for tokens starting with a
					// digit, and on watch lines that contain a comma.
					if (suggestWhileTyping)
					{
						bool suppressSuggestions = false;
						if (i > 0 && tokens[i - 1].Kind == Tokenizer.TokenKind.Keyword)
						{
							string previous = text.Substring(tokens[i - 1].Start, tokens[i - 1].GetLength());
							if (session?.IsBuiltDirectly ?? true)
							{
								if (previous == "class" || previous == "enum" || previous == "struct" || previous == "union" || previous == "typedef" || previous == "namespace")
									suppressSuggestions = true;
							}
						}
						if (text[tokens[i].Start] >= '0' && text[tokens[i].Start] <= '9')
							suppressSuggestions = true;
						if (isWatchLine && text.IndexOf(',') != -1)
							suppressSuggestions = true;
						if (!suppressSuggestions)
							info.Triggers |= TokenColor.MemberSelect;
					}
					if (highlightReferences)
						info.Triggers |= TokenColor.MatchBraces;

					bool isDefinedOperator = false;
					if (inIfDirective)
					{
						try
						{
							isDefinedOperator = text.Substring(tokens[i].Start, tokens[i].GetLength()) == "defined";
						}
						catch { }
					}
					if (isDefinedOperator)
					{
						info.Category = TokenCategory.Keyword;
						info.ColorIndex = 2;
					}
					else
						useDefaultCategory = true;
					break;

				default:
					useDefaultCategory = true;
					break;
			}

			// Text tokens starting with a digit get color 29, others color 1.
			if (useDefaultCategory)
			{
				info.Category = TokenCategory.Text;
				if (text != null && tokens[i].Start >= 0 && tokens[i].Start < text.Length && char.IsNumber(text[tokens[i].Start]))
					info.ColorIndex = 29;
				else
					info.ColorIndex = 1;
			}

			// A MatchBraces token not at column 0 also marks the character before it. If the
			// previous record ends right there it gains the flag, otherwise a one-character gap
			// record is added; a token at 4 after one ending at 2 adds a gap at 3..3.
			if ((info.Triggers & TokenColor.MatchBraces) != 0 && info.StartIndex > 0)
			{
				if (result.Count == 0 || result[result.Count - 1].EndIndex != info.StartIndex - 1)
				{
					TokenInfo gap = new TokenInfo();
					gap.EndIndex = info.StartIndex - 1;
					gap.StartIndex = info.StartIndex - 1;
					gap.State = 0;
					gap.Triggers = TokenColor.MatchBraces;
					result.Add(gap);
				}
				else
				{
					TokenInfo previous = result[result.Count - 1];
					previous.Triggers |= TokenColor.MatchBraces;
					result[result.Count - 1] = previous;
				}
			}

			ParseResult parse = session != null ? session.GetTokenInfoAt(new SourceCoordinates(line, info.StartIndex)) : default(ParseResult);
			// A symbol known to the session overrides the token's color.
			if (parse.Kind != SymbolKind.None)
			{
				ApplySymbolColor(tokens[i].Kind, ref info, parse.Kind);
				// An operator or delimiter colored 16 that starts with '<' or '>' absorbs
				// following copies of the same character. In "a>>b" the '>' at 1 grows to end at
				// 2, its state becomes Operator, and the tokenizer's token at 2 is skipped.
				if (info.ColorIndex == 16 && info.StartIndex < text.Length)
				{
					char bracket = text[info.StartIndex];
					if (bracket == '<' || bracket == '>')
					{
						while (info.EndIndex + 1 < text.Length && text[info.EndIndex + 1] == bracket)
						{
							info.EndIndex++;
							info.State = (int)Tokenizer.TokenKind.Operator << 24;
						}
						while (i + 1 < tokens.Length && tokens[i + 1].Start <= info.EndIndex)
							i++;
					}
				}
			}

			// Lines with a reference are colored 6 over every other color.
			if (hasReference)
				info.ColorIndex = 6;
			result.Add(info);
		}

		// The top byte carries the tokenizer kind to the next line and bit 0 marks a reference.
		state = (int)kind << 24 | (hasReference ? 1 : 0);

		bool appendTrigger = false;
		// When text runs past the last token and that token is '=' or the keyword "new" or
		// "override", a MemberSelect record covers the rest of the line.
		if (suggestWhileTyping && tokens.Length != 0 && text.Length > tokens[tokens.Length - 1].End)
		{
			if (lastIsAssignment)
				appendTrigger = true;
			else if (tokens[tokens.Length - 1].Kind == Tokenizer.TokenKind.Keyword)
			{
				string lastWord = text.Substring(tokens[tokens.Length - 1].Start, tokens[tokens.Length - 1].GetLength());
				if (lastWord == "new" || lastWord == "override")
					appendTrigger = true;
			}
		}

		if (appendTrigger)
			result.Add(new TokenInfo { StartIndex = tokens[tokens.Length - 1].End, EndIndex = text.Length - 1, Triggers = TokenColor.MemberSelect });

		return result;
	}

	/// <summary>
	/// Identifiers are colored by symbol kind, and unlisted kinds keep their color. Operators and
	/// delimiters get 16 whatever the symbol kind.
	/// </summary>
	private void ApplySymbolColor(Tokenizer.TokenKind tokenKind, ref TokenInfo info, SymbolKind symbol)
	{
		if (tokenKind == Tokenizer.TokenKind.Identifier || tokenKind == Tokenizer.TokenKind.QualifiedIdentifier)
		{
			switch (symbol)
			{
				case SymbolKind.Struct:
					info.ColorIndex = 7;
					break;
				case SymbolKind.EnumValue:
					info.ColorIndex = 8;
					break;
				case SymbolKind.Field:
				case SymbolKind.BitField:
					info.ColorIndex = 9;
					break;
				case SymbolKind.Union:
					info.ColorIndex = 10;
					break;
				case SymbolKind.Function:
					info.ColorIndex = 11;
					break;
				case SymbolKind.Method:
					info.ColorIndex = 12;
					break;
				case SymbolKind.LocalVariable:
				case SymbolKind.ThreadLocalVariable:
					info.ColorIndex = 13;
					break;
				case SymbolKind.Macro:
					info.ColorIndex = 14;
					break;
				case SymbolKind.StaticMethod:
				case SymbolKind.VirtualMethod:
				case SymbolKind.FunctionTemplate:
				case SymbolKind.MethodTemplate:
					info.ColorIndex = 15;
					break;
				case SymbolKind.Namespace:
					info.ColorIndex = 17;
					break;
				case SymbolKind.Parameter:
					info.ColorIndex = 18;
					break;
				case SymbolKind.GlobalVariable:
				case SymbolKind.ExternVariable:
					info.ColorIndex = 19;
					break;
				case SymbolKind.Constructor:
				case SymbolKind.Destructor:
					info.ColorIndex = 20;
					break;
				case SymbolKind.Class:
					info.ColorIndex = 21;
					break;
				case SymbolKind.StaticMember:
				case SymbolKind.StaticVariable:
					info.ColorIndex = 22;
					break;
				case SymbolKind.Operator:
					info.ColorIndex = 23;
					break;
				case SymbolKind.Enum:
					info.ColorIndex = 24;
					break;
				case SymbolKind.MemberVariable:
					info.ColorIndex = 25;
					break;
			}
			return;
		}

		if (tokenKind == Tokenizer.TokenKind.Operator || tokenKind == Tokenizer.TokenKind.Delimiter)
			info.ColorIndex = 16;
	}

	/// <summary>
	/// Classifies without a line number, so no reference lookup is made, and never as a watch line.
	/// </summary>
	public IEnumerable<TokenInfo> GetTokenInfos(SourceFile file, string text, ref int state, ParseContext context)
	{
		return ClassifyTokens(file, -1, text, ref state, context, false);
	}
}
