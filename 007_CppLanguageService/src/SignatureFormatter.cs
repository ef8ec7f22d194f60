/*
 * Rewrites a function header's lines for use as a definition outside its class.
 * RewriteFunctionHeader scans tokens up to the top-level "{", or up to ":" when an initializer
 * list should end the scan. It records edits that remove "virtual" and "static" and that insert
 * className + "::" before the name. It returns two arrays: the original lines up to the header
 * ending in ";", and the edited lines with lineIndentText removed. When parenthesis-based
 * indentation is on, argument-list continuation lines are shifted by the edit length so they stay
 * aligned.
 */
using System;
using System.Collections.Generic;

static class SignatureFormatter
{
	/// <summary>
	/// Tokenizes the lines in order, carrying the tokenizer state cs from line to line so
	/// constructs spanning lines continue; each line records its index in c.
	/// </summary>
	private static IEnumerable<KeyValuePair<ParseTree.LineText, Tokenizer.Token[]>> EnumLines(string[] arrLines, Tokenizer ppp, bool multiline)
	{
		Tokenizer.TokenKind cs = Tokenizer.TokenKind.TopLevel;
		int n = 0;
		foreach(string line in arrLines)
			yield return new KeyValuePair<ParseTree.LineText, Tokenizer.Token[]>(
				new ParseTree.LineText() { a = line, c = n++ }, 
                ppp.e(line, ref cs, multiline)
			);
	}
	
	public static KeyValuePair<string[], string[]> RewriteFunctionHeader(string[] textBeforeEdit, string textMarkerText, string className, string lineIndentText, CppLanguageEngine proc, bool stopAtInitializerList)
	{
		ParseTree parser = new ParseTree(null, false);
		ParseTree.DirectiveLine tok = new ParseTree.DirectiveLine(), tokPrev = new ParseTree.DirectiveLine();
		ParseTree.DirectiveLine tokPrevStructStart = new ParseTree.DirectiveLine();

		ParseTree.DirectiveLine tokStructStart = new ParseTree.DirectiveLine(), tokBracket = new ParseTree.DirectiveLine();
		ParseTree.DirectiveLine tokOpenBracket = new ParseTree.DirectiveLine(), tokCloseBracket =new ParseTree.DirectiveLine();
		ParseTree.DirectiveLine tokEnd = new ParseTree.DirectiveLine();
		List<TextEdit>[] arrAccessModifiers = new List<TextEdit>[textBeforeEdit.Length];

		// Parenthesis depth; only depth-zero tokens can end the scan, mark the ";" or count as
		// modifiers.
		int nLastOpenBracket = 0;
		foreach (ParseTree.DirectiveLine t in parser.e(EnumLines(textBeforeEdit, parser.h(), true), false, false))
		{
			tok = t;
			if (tok.e == "(")
			{
				if (nLastOpenBracket == 0)
					tokOpenBracket = tok;
				// The name is the token just before a top-level "(". A token equal to
				// textMarkerText is preferred, and the first identifier found there is kept as a
				// fallback.
				if (nLastOpenBracket == 0 && tokStructStart.e == null)
				{
					if (tokPrev.e == textMarkerText)
						tokStructStart = tokPrev;
					if (tokPrevStructStart.e == null && tokPrev.c.d == Tokenizer.TokenKind.Identifier)
						tokPrevStructStart = tokPrev;
				}
				++nLastOpenBracket;
			}
			else if (tok.e == ")")
			{
				--nLastOpenBracket;
				if (nLastOpenBracket == 0)
					tokCloseBracket = tok;
			}
			else if (nLastOpenBracket == 0)
			{
				if (tok.e == ";")
					tokEnd = tok;
				if (tok.e == "{" || stopAtInitializerList && tok.e == ":")
				{
					tokBracket = tok;
					break;
				}
				// Each edit removes the keyword up to the next token when both are on the same
				// line. For example, "static int f()" with "int" at 7 gives length 7. Otherwise
				// the length comes from tokPrev.c.f().
				if (tokPrev.e == "virtual" || tokPrev.e == "static")
				{
					int nCount;
					if (object.ReferenceEquals(tokPrev.a, tok.a))
						nCount = tok.c.b - tokPrev.c.b;
					else
						nCount = tokPrev.c.f();
					if (arrAccessModifiers[tokPrev.a.c] == null)
						arrAccessModifiers[tokPrev.a.c] = new List<TextEdit>();
					arrAccessModifiers[tokPrev.a.c].Add(new TextEdit { Offset = tokPrev.c.b, Length = nCount });
				}
			}
			tokPrev = tok;
		}
		// When tokStructStart.h() is false, the fallback identifier is used as the insertion
		// point.
		if (!tokStructStart.h())
			tokStructStart = tokPrevStructStart;

		if (tokStructStart.h())
		{
			if (arrAccessModifiers[tokStructStart.a.c] == null)
				arrAccessModifiers[tokStructStart.a.c] = new List<TextEdit>();
			arrAccessModifiers[tokStructStart.a.c].Add(new TextEdit { Offset = tokStructStart.c.b, Length = 0, Replacement = className + "::" });
		}

		// Without a "{" (or ":"), the input is returned unchanged together with no rewritten
		// lines.
		if (!tokBracket.h())
			return new KeyValuePair<string[], string[]>(textBeforeEdit, new string[0]);

		// The declaration copy ends on the bracket's line, or on the line before when only
		// whitespace precedes the bracket. Text from the bracket onward is cut and ";" is
		// appended, so "void f() {" becomes "void f();".
		int nClosingLine = tokBracket.a.c;
		if (textBeforeEdit[nClosingLine].Substring(0, tokBracket.c.b).Trim() == "")
			--nClosingLine;
		string[] arrBeforeFormatting = new string[nClosingLine + 1];
		for (int n = 0; n <= nClosingLine; ++n)
			arrBeforeFormatting[n] = textBeforeEdit[n];
		if (nClosingLine == tokBracket.a.c)
			arrBeforeFormatting[nClosingLine] = arrBeforeFormatting[nClosingLine].Substring(0, tokBracket.c.b);
		arrBeforeFormatting[nClosingLine] = arrBeforeFormatting[nClosingLine].TrimEnd() + ";";

		int nFirstUsefulLine = 0;
		// Lines up to the last top-level ";" and any following blank lines are left out of the
		// rewritten output, but the last line is always kept.
		if (stopAtInitializerList && tokEnd.h())
		{
			nFirstUsefulLine = tokEnd.a.c + 1;
			while (
				nFirstUsefulLine < textBeforeEdit.Length - 1
				&& string.IsNullOrEmpty(textBeforeEdit[nFirstUsefulLine].Trim())
			) nFirstUsefulLine++;
		}

		string[] arrAfterFormatting = new string[textBeforeEdit.Length - nFirstUsefulLine];
		
		int nAlignmentCorrection = 0;
		bool allowBracketAlignmentCorrection = proc.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation;
		for (int n = nFirstUsefulLine; n < textBeforeEdit.Length; ++n)
		{
			// The correction restarts on the "(" line and accumulates the net length change of
			// that line's edits. Later lines are shifted by that amount until the ")" line has
			// been processed.
			bool isOpenBracketLine = tokOpenBracket.a != null && tokOpenBracket.a.c == n;
			if (isOpenBracketLine)
				nAlignmentCorrection = 0;
			string s = textBeforeEdit[n];

			if (arrAccessModifiers[n] != null)
			{
				// Edits are applied from the highest offset down so that earlier offsets stay
				// valid.
				arrAccessModifiers[n].Sort(delegate(TextEdit i1, TextEdit i2) { return i2.Offset.CompareTo(i1.Offset); });
				foreach (TextEdit ami in arrAccessModifiers[n])
				{
					s = s.Substring(0, ami.Offset) + ami.Replacement + s.Substring(ami.Offset + ami.Length);
					// For example, inserting "Foo::" (5) and removing "static " (7) gives -2, so
					// continuation lines lose two spaces.
					if (isOpenBracketLine && allowBracketAlignmentCorrection)
						nAlignmentCorrection += (ami.Replacement == null ? 0 : ami.Replacement.Length) - ami.Length;
				}
			}
			if (s.StartsWith(lineIndentText))
				s = s.Substring(lineIndentText.Length);
			if (allowBracketAlignmentCorrection && nAlignmentCorrection != 0 && !isOpenBracketLine)
			{
				string sOrigIndent = IndentationHelper.LeadingWhitespace(s);
				int nOrigIndentLen = sOrigIndent.Length;
				if (nAlignmentCorrection > 0)
					sOrigIndent += new string(' ', nAlignmentCorrection);
				else
				{
					// Removes the last run of that many spaces from the indent; if no such run
					// exists, the indent is left as is.
					int n1 = sOrigIndent.LastIndexOf(new string(' ', -nAlignmentCorrection));
					if (n1 != -1)	// else might be some tabs, so don't correct
						sOrigIndent = sOrigIndent.Substring(0, n1) + sOrigIndent.Substring(n1 - nAlignmentCorrection);
				}
				s = sOrigIndent + s.Substring(nOrigIndentLen);
			}
			// No correction applies after the line holding the closing ")".
			if (tokCloseBracket.a != null && tokCloseBracket.a.c == n)
				nAlignmentCorrection = 0;
			arrAfterFormatting[n - nFirstUsefulLine] = s;
		}
		return new KeyValuePair<string[], string[]>(arrBeforeFormatting, arrAfterFormatting);
	}

	private struct TextEdit
	{
		public int Offset;
		public int Length;
		public string Replacement;
	}
}
