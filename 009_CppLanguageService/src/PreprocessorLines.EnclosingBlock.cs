using System.Collections.Generic;
using CppEngine.Statements;
using ZalmeZa;

internal static partial class PreprocessorLines
{
	/// <summary>
	/// Reads the statement that starts with the keyword at (line, column) - a for/while/do-while
	/// loop, a switch, an if/else chain or an else branch - and collects the tokens that the
	/// bracket highlighting shows for it: its own keywords and the braces of its bodies (fixed
	/// entries, always shown), and the break/continue (loops) or case/default/break (switch)
	/// tokens that belong to it (shown when the caret is on them). Start and End give the extent
	/// of the statement. Null when no such statement starts there.
	/// </summary>
	public static DirectiveTracker FindEnclosingBlock(LineTokenizer tokenizer, bool skipDirectiveLines, int line, int column, StatementFormattingSettings settings)
	{
		var reader = new StatementScanner(tokenizer, tokenizer.EnumerateTokens(true, column, line, skipDirectiveLines));
		if (!reader.HasToken || reader.Current.Token.Category != CharClassifier.KeywordCategory.Keyword)
			return null;

		var result = new DirectiveTracker { Start = reader.Current.StartPosition };
		string keyword = reader.Text;
		switch (keyword)
		{
			case "for":
			case "while":
			case "do":
			case "switch":
			case "if":
			case "else":
				break;
			default:
				return null;
		}

		reader.ReadStatement(result, keyword == "switch" ? OwnerKind.Switch : keyword == "if" || keyword == "else" ? OwnerKind.Conditional : OwnerKind.Loop, 0);
		result.End = reader.LastEnd;
		return result;
	}

	enum OwnerKind
	{
		Loop,
		Switch,
		Conditional,
	}

	/// <summary>
	/// Walks the tokens of a statement forward, skipping comments, and records the tracked tokens
	/// of the outermost statement in a DirectiveTracker.
	/// </summary>
	class StatementScanner
	{
		readonly LineTokenizer _Tokenizer;
		readonly IEnumerator<TokenSpan> _Tokens;
		public TokenSpan Current;
		public bool HasToken;
		public SourceCoordinates LastEnd = SourceCoordinates.Invalid;

		public StatementScanner(LineTokenizer tokenizer, IEnumerable<TokenSpan> tokens)
		{
			_Tokenizer = tokenizer;
			_Tokens = tokens.GetEnumerator();
			Advance();
		}

		public string Text => HasToken ? _Tokenizer.GetTokenText(Current) : null;

		public void Advance()
		{
			if (HasToken)
				LastEnd = Current.EndPosition;
			while (HasToken = _Tokens.MoveNext())
			{
				Current = _Tokens.Current;
				var category = Current.Token.Category;
				if (category == CharClassifier.KeywordCategory.Comment || category == CharClassifier.KeywordCategory.DocComment || category == CharClassifier.KeywordCategory.Whitespace)
					continue;
				break;
			}
		}

		void Track(DirectiveTracker tracker, bool isFixed)
		{
			tracker?.AddEntry(new CodeModel.CodeNode { Line = new CodeModel.LineRecord { LineNumber = Current.Line }, Token = Current.Token, Value = Text }, isFixed);
		}

		bool Is(string text) => HasToken && Text == text;

		/// <summary>Skips a bracketed group starting at the opening bracket under the cursor.</summary>
		void SkipGroup(string open, string close)
		{
			if (!Is(open))
				return;
			int depth = 0;
			while (HasToken)
			{
				string text = Text;
				if (text == open)
					depth++;
				else if (text == close && --depth == 0)
				{
					Advance();
					return;
				}
				Advance();
			}
		}

		/// <summary>
		/// Reads one statement. tracker is the tracker of the outermost statement; ownerDepth is 0
		/// for the outermost statement itself (its keywords and braces are fixed entries), and
		/// counts the loops and switches entered below it otherwise, so that a break or continue
		/// is only given to the statement it belongs to.
		/// </summary>
		public void ReadStatement(DirectiveTracker tracker, OwnerKind owner, int nesting, int loopsInside = 0, int switchesInside = 0)
		{
			if (!HasToken)
				return;
			bool outermost = nesting == 0;
			string text = Text;
			switch (text)
			{
				case "for":
				case "while":
				case "switch":
					if (outermost)
						Track(tracker, true);
					Advance();
					SkipGroup("(", ")");
					if (text == "switch")
						ReadBody(tracker, owner, nesting, loopsInside, switchesInside + 1);
					else
						ReadBody(tracker, owner, nesting, loopsInside + 1, switchesInside);
					return;
				case "do":
					if (outermost)
						Track(tracker, true);
					Advance();
					ReadBody(tracker, owner, nesting, loopsInside + 1, switchesInside);
					if (Is("while"))
					{
						if (outermost)
							Track(tracker, true);
						Advance();
						SkipGroup("(", ")");
					}
					if (Is(";"))
						Advance();
					return;
				case "if":
					if (outermost)
						Track(tracker, true);
					Advance();
					if (Is("constexpr"))
						Advance();
					SkipGroup("(", ")");
					ReadBody(tracker, owner, nesting, loopsInside, switchesInside);
					if (Is("else"))
						ReadStatement(tracker, owner, nesting, loopsInside, switchesInside);
					return;
				case "else":
					if (outermost)
						Track(tracker, true);
					Advance();
					if (Is("if"))
						ReadStatement(tracker, owner, nesting, loopsInside, switchesInside);
					else
						ReadBody(tracker, owner, nesting, loopsInside, switchesInside);
					return;
				case "{":
					ReadBlock(tracker, owner, nesting + 1, loopsInside, switchesInside, false);
					return;
				default:
					ReadSimpleStatement(tracker, owner, loopsInside, switchesInside);
					return;
			}
		}

		/// <summary>The body of a loop, switch or branch: a braced block or a single statement.</summary>
		void ReadBody(DirectiveTracker tracker, OwnerKind owner, int nesting, int loopsInside, int switchesInside)
		{
			if (Is("{"))
				ReadBlock(tracker, owner, nesting + 1, loopsInside, switchesInside, nesting == 0);
			else
				ReadStatement(tracker, owner, nesting + 1, loopsInside, switchesInside);
		}

		void ReadBlock(DirectiveTracker tracker, OwnerKind owner, int nesting, int loopsInside, int switchesInside, bool trackBraces)
		{
			if (trackBraces)
				Track(tracker, true);
			Advance();
			while (HasToken && !Is("}"))
			{
				var before = Current;
				ReadStatement(tracker, owner, nesting, loopsInside, switchesInside);
				// A stray token the statement reader does not take (e.g. a lone ')') is passed over.
				if (HasToken && before.Line == Current.Line && before.Token.Start == Current.Token.Start)
					Advance();
			}
			if (Is("}"))
			{
				if (trackBraces)
					Track(tracker, true);
				Advance();
			}
		}

		/// <summary>
		/// A statement that is no loop, switch, branch or block: its tokens up to the ';' outside
		/// brackets (or a braced body such as a lambda's or an initializer's, which it reads
		/// through). The break/continue/case/default tokens met are given to the outermost
		/// statement when they belong to it.
		/// </summary>
		void ReadSimpleStatement(DirectiveTracker tracker, OwnerKind owner, int loopsInside, int switchesInside)
		{
			int depth = 0;
			int count = 0;
			string first = Text;
			while (HasToken)
			{
				string text = Text;
				if (depth == 0 && Current.Token.Category == CharClassifier.KeywordCategory.Keyword)
				{
					switch (text)
					{
						case "break":
							if ((owner == OwnerKind.Loop && loopsInside == 1 && switchesInside == 0) || (owner == OwnerKind.Switch && switchesInside == 1 && loopsInside == 0))
								Track(tracker, false);
							break;
						case "continue":
							if (owner == OwnerKind.Loop && loopsInside == 1)
								Track(tracker, false);
							break;
						case "case":
						case "default":
							if (owner == OwnerKind.Switch && switchesInside == 1)
								Track(tracker, false);
							break;
					}
				}

				if (text == "(" || text == "[" || text == "{")
					depth++;
				else if (text == ")" || text == "]" || text == "}")
				{
					if (depth == 0)
						return;
					depth--;
				}
				else if (depth == 0 && (text == ";" || (text == ":" && IsLabel(first, count))))
				{
					Advance();
					return;
				}
				Advance();
				count++;
			}
		}

		/// <summary>
		/// A ':' ends a label ("case x:", "default:", an access specifier or "name:"), so the
		/// statement after the label is read on its own; any other ':' (a conditional expression,
		/// a bit field) stays inside its statement.
		/// </summary>
		static bool IsLabel(string first, int tokensBefore)
		{
			switch (first)
			{
				case "case":
				case "default":
				case "public":
				case "protected":
				case "private":
					return true;
				default:
					return tokensBefore == 1;
			}
		}
	}
}
