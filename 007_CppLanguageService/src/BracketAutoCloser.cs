/*
 * Automatically closes brackets and quotes in an editor view: typing an opener inserts its closer
 * after the caret and records the pair, typing the closer over it consumes the inserted one, and
 * backspacing the opener removes it. UpdateTrackedPairs must see each buffer edit so that recorded
 * positions follow the text. HandleTypedChar expects the typed character to be in the buffer
 * already.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;

class BracketAutoCloser
{
	/// <summary>
	/// When an edit deletes exactly the one character at the opener, and the closer directly
	/// follows it, the pair is marked confirmed. The next HandleTypedChar then deletes the closer
	/// if that character was a backspace.
	/// </summary>
	internal void UpdateTrackedPairs(Microsoft.VisualStudio.Package.Source buffer, ZalmeZa.SourceCoordinates changeStart, ZalmeZa.SourceCoordinates oldEnd, ZalmeZa.SourceCoordinates newEnd)
	{
		for(int i = 0; i < generatedBracketList.Count; i++)
		{
			if (changeStart == generatedBracketList[i].OpenCoordinates && oldEnd == generatedBracketList[i].CloseCoordinates && newEnd == changeStart && oldEnd.Line == changeStart.Line && oldEnd.CharOffset == changeStart.CharOffset + 1)
				generatedBracketList[i].IsConfirmed = true;
			else
			{
				// Unconfirmed pairs survive only edits that start after the opener and end at or
				// before the closer. Stepping i back keeps the element that moves into slot i from
				// being skipped.
				if(!generatedBracketList[i].IsConfirmed && (!(changeStart > generatedBracketList[i].OpenCoordinates) || oldEnd > generatedBracketList[i].CloseCoordinates))
				{
					generatedBracketList.RemoveAt(i);
					i--;
					continue;
				}

				// The closer keeps its distance from the edit end. Example: closer at (3,10) and
				// an edit from (3,5) to (3,6) with newEnd (3,8) give 8 + (10 - 6) = 12. Across
				// lines, only the line moves.
				if (oldEnd.Line == generatedBracketList[i].CloseCoordinates.Line)
				{
					generatedBracketList[i].CloseCoordinates.Line = newEnd.Line;
					generatedBracketList[i].CloseCoordinates.CharOffset = newEnd.CharOffset + (generatedBracketList[i].CloseCoordinates.CharOffset - oldEnd.CharOffset);
				}
				else
				{
					generatedBracketList[i].CloseCoordinates.Line = newEnd.Line + (generatedBracketList[i].CloseCoordinates.Line - oldEnd.Line);
				}
			}
		}
	}

	public void HandleTypedChar(IVsTextView view, char typedChar, Microsoft.VisualStudio.Package.Source buffer)
	{
		if (m_OpenBrackets == null || m_CloseBrackets == null)
			return;

		int i;
		for (i = 0; i < generatedBracketList.Count; i++)
		{
			ZalmeZa.SourceCoordinates caret = new ZalmeZa.SourceCoordinates(-1, -1);
			if (generatedBracketList[i].IsConfirmed)
			{
				if (!caret.Valid)
					ErrorHandler.ThrowOnFailure(view.GetCaretPos(out caret.Line, out caret.CharOffset));
				ZalmeZa.SourceCoordinates closing = generatedBracketList[i].CloseCoordinates;
				// The opener's deletion left CloseCoordinates unshifted, so the closer now sits
				// one column to the left.
				closing.CharOffset--;
				generatedBracketList.RemoveAt(i);
				i--;

				if(typedChar == '\x8' && caret == closing)
				{
					view.ReplaceTextOnLine(caret.Line, caret.CharOffset, 1, "", 0);
				}
			}
		}

		int outLine, outIndex;

		if(m_CloseBrackets.IndexOf(typedChar) != -1)
		{
			ErrorHandler.ThrowOnFailure(view.GetCaretPos(out outLine, out outIndex));

			ZalmeZa.SourceCoordinates caret = new ZalmeZa.SourceCoordinates(outLine, outIndex);
			
			for(i = 0; i < generatedBracketList.Count; i++)
			{
				// Type-over: typing ')' in front of an inserted ')' shifts the closer onto the
				// caret, so the characters before and at the caret are both ')'. The typed one is
				// removed and the caret is set just past the remaining closer. A mismatch ends the
				// scan.
				if(generatedBracketList[i].CloseCoordinates == caret && outIndex > 0)
				{
					string s = buffer.GetText(outLine, outIndex - 1, outLine, outIndex + 1);
					if(s == null || s.Length != 2 || s[0] != typedChar || s[1] != typedChar) //Horrible, but not worse than manual checks
						break;

					generatedBracketList.RemoveAt(i);
					view.ReplaceTextOnLine(outLine, outIndex - 1, 1, "", 0);
					view.SetCaretPos(outLine, outIndex);
					i--;
				}
			}
		}

		int brIndex = m_OpenBrackets.IndexOf(typedChar);
		if (brIndex >= 0 && brIndex < m_CloseBrackets.Length)
		{
			ErrorHandler.ThrowOnFailure(view.GetCaretPos(out outLine, out outIndex));

			string sLine = buffer.GetLine(outLine);
			bool hasTextAfterCaret = false;

			// An auto-inserted closer recorded after the caret doesn't count as following text, so
			// nested openers still close.
			for (int i2 = outIndex; i2 < sLine.Length; i2++)
			{
				if (sLine[i2] != ' ' && sLine[i2] != '\t')
				{
					bool isGeneratedBracket = false;
					if (m_CloseBrackets.IndexOf(sLine[i2]) != -1)
					{
						ZalmeZa.SourceCoordinates position = new ZalmeZa.SourceCoordinates(outLine, i2);
						foreach(var pair in generatedBracketList)
						{
							if(pair.CloseCoordinates == position)
							{
								isGeneratedBracket = true;
								break;
							}
						}
					}
					if (isGeneratedBracket)
						break;

					hasTextAfterCaret = true;
					break;
				}
			}

			// Enabled forces closing even when text follows the caret. The token at the caret then
			// decides. In an include path only '<' and '"' close, and in a character or string
			// token only quotes, both only when the token's d is outIndex - 1. In plain text, any
			// opener but '<' closes.
			if(!hasTextAfterCaret || Enabled)
			{
				TokenInfo tokenInfo = buffer.GetTokenInfo(outLine, outIndex);
				Tokenizer.TokenKind kind = SyntaxTokenSource.GetTokenKind(tokenInfo.a);

				if (kind == Tokenizer.TokenKind.IncludePath && tokenInfo.d == outIndex - 1)
				{
					if(typedChar == '<' || typedChar == '"')
					{
						InsertClosingBracket(view, outLine, outIndex, brIndex);
					}
				}
				else
					if (kind == Tokenizer.TokenKind.Text && typedChar != '<')
					{
						InsertClosingBracket(view, outLine, outIndex, brIndex);
					}
					else
						if((kind == Tokenizer.TokenKind.Character || kind == Tokenizer.TokenKind.String) && tokenInfo.d == outIndex - 1)
					{
						if(typedChar == '\'' || typedChar == '"')
						{
							InsertClosingBracket(view, outLine, outIndex, brIndex);
						}
					}
			}
		}
	}

	/// <summary>
	/// The opener sits at outIndex - 1, so column 0 has nothing to pair with. Resetting the caret
	/// to outIndex leaves it between the opener and the closer.
	/// </summary>
	private void InsertClosingBracket(IVsTextView view, int line, int outIndex, int bracketIndex)
	{
		if (outIndex <= 0)
			return;

		view.ReplaceTextOnLine(line, outIndex, 0, new string(m_CloseBrackets[bracketIndex], 1), 1);
		view.SetCaretPos(line, outIndex);

		generatedBracketList.Add(new PendingPair()
		{
			OpenCoordinates = new ZalmeZa.SourceCoordinates(line, outIndex - 1),
			CloseCoordinates = new ZalmeZa.SourceCoordinates(line, outIndex),
			PairIndex = bracketIndex
		});
	}

	class PendingPair
	{
		public ZalmeZa.SourceCoordinates OpenCoordinates, CloseCoordinates;
		public int PairIndex;
		public bool IsConfirmed;
	}

	/// <summary>
	/// These are parallel strings: m_OpenBrackets[i] closes with m_CloseBrackets[i]. Quotes appear
	/// in both, so a typed quote passes through both the type-over branch and the insertion branch.
	/// </summary>
	readonly string m_OpenBrackets = "([<\"'{";
	readonly string m_CloseBrackets = ")]>\"'}";

	bool m_Enabled;
	public bool Enabled
	{
		get { return m_Enabled; }
		set { m_Enabled = value; }
	}

	List<PendingPair> generatedBracketList = new List<PendingPair>();
}
