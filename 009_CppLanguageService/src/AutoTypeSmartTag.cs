/*
 * Offers a smart tag on a C++ `auto` keyword that replaces it with the type the session resolves
 * for it. Create finds the `auto` at or before the caret and builds the tag. The tag holds the
 * keyword's start and the distance to the next `auto` on the same line. Resolve keeps that start
 * and length current as the buffer is edited. CanResolveAt uses them to decide whether a position
 * still belongs to the tag. The nested action does the replacement and logs and reports any
 * failure instead of throwing.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

class AutoTypeSmartTag : ISmartTagResolver, ISmartTagProvider, IUniversalSmartTag, IDisposable
{
	/// <summary>
	/// Line and char offset of the `auto` keyword; Resolve moves it when edits land before it.
	/// </summary>
	private SourceCoordinates start;

	private Microsoft.VisualStudio.TextManager.Interop.IVsTextView view;

	private ITextBuffer buffer;

	/// <summary>
	/// Chars from start to the next `auto` on the line, or int.MaxValue meaning "to end of line".
	/// </summary>
	private int length;

	private SourceFileSession session;

	public AutoTypeSmartTag(SourceFileSession session, SourceCoordinates start, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, int length)
	{
		this.start = start;
		this.session = session;
		this.view = view;
		this.buffer = buffer;
		this.length = length;
	}

	/// <summary>
	/// A position matches only on the tag's line, inside [start, start + length).
	/// </summary>
	public bool CanResolveAt(SourceCoordinates position)
	{
		if (position.Line != start.Line)
		{
			return false;
		}
		if (position.CharOffset < start.CharOffset)
		{
			return false;
		}
		// The int.MaxValue test comes first so that start + length is never computed for an
		// open-ended tag, where it would overflow.
		if (length != int.MaxValue && position.CharOffset >= start.CharOffset + length)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Classifies the edit against the 4-char keyword range. Within (the edit ends at or before the
	/// keyword) shifts start and reissues the span with the same length. Before (the edit overlaps
	/// the keyword) returns Navigate.
	/// </summary>
	public SmartTagAction Resolve(ITextBuffer textBuffer, TextChange change, out SpanResult result)
	{
		switch (TextBufferUtilities.ClassifySpanPosition(new SourceRange(start, start + new TextDelta
		{
			Chars = 4
		}), change))
		{
		case TextBufferUtilities.SpanPosition.Within:
			start = TextBufferUtilities.MapCoordinates(start, change);
			result = new SpanResult
			{
				Span = TextBufferUtilities.CreateFlatSpan(start, length, textBuffer)
			};
			return SmartTagAction.Insert;
		// An edit after the keyword on its line may add or remove a later `auto`. The line is
		// re-tokenized and the length is recomputed to the first `auto` past start.
		case TextBufferUtilities.SpanPosition.After:
			if (change.Start.Line == start.Line)
			{
				string line = buffer.GetLine(start.Line);
				if (line != null)
				{
					CharClassifier.KeywordCategory initialState = CppTokenizer.GetTokenCategory(buffer.GetLineLength(start.Line));
					CharClassifier.KeywordMatch[] array = new CharClassifier(null, false).Tokenize(line, ref initialState, true);
					int num = -1;
					if (array != null)
					{
						CharClassifier.KeywordMatch[] array2 = array;
						foreach (CharClassifier.KeywordMatch match in array2)
						{
							if (match.Start > start.CharOffset && match.Category == CharClassifier.KeywordCategory.Keyword && match.GetLength() == 4 && line.Substring(match.Start, match.GetLength()) == "auto")
							{
								num = match.Start;
								break;
							}
						}
					}
					int num2;
					if (num != -1)
					{
						num2 = num - start.CharOffset;
					}
					else
					{
						int num3 = int.MaxValue;
						num2 = num3;
					}
					// A new span is reported only when the length actually changed; otherwise the
					// tag stays as is (None).
					if (num2 != length)
					{
						length = num2;
						result = new SpanResult
						{
							Span = TextBufferUtilities.CreateFlatSpan(start, length, textBuffer)
						};
						return SmartTagAction.Insert;
					}
				}
			}
			result = default(SpanResult);
			return SmartTagAction.None;
		default:
			result = default(SpanResult);
			return SmartTagAction.Navigate;
		}
	}

	/// <summary>
	/// The loop stops at the first `auto` past the caret, so num ends as the last `auto` at or
	/// before it. Example: "auto a = 1; auto b = 2;" with the caret at 5 gives num=0, num2=12,
	/// length 12. With the caret at 14 it gives num=12 and length int.MaxValue.
	/// </summary>
	public static ISmartTagResolver Create(SourceFileSession session, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, SourceCoordinates position, out FlatSpan span, string lineText)
	{
		span = default(FlatSpan);
		CharClassifier.KeywordCategory initialState = CppTokenizer.GetTokenCategory(buffer.GetLineLength(position.Line));
		CharClassifier.KeywordMatch[] array = new CharClassifier(null, false).Tokenize(lineText, ref initialState, true);
		int num = -1;
		int num2 = -1;
		if (array != null)
		{
			CharClassifier.KeywordMatch[] array2 = array;
			foreach (CharClassifier.KeywordMatch match in array2)
			{
				if (match.Category != CharClassifier.KeywordCategory.Keyword || match.GetLength() != 4 || !(lineText.Substring(match.Start, match.GetLength()) == "auto"))
				{
					continue;
				}
				if (match.Start > position.CharOffset)
				{
					num2 = match.Start;
					break;
				}
				num = match.Start;
			}
		}
		if (num != -1)
		{
			int num3 = int.MaxValue;
			if (num2 != -1)
			{
				num3 = num2 - num;
			}
			SourceCoordinates start = new SourceCoordinates(position.Line, num);
			// The reported span runs to the end of the line; CreateFlatSpan clamps the
			// int.MaxValue length.
			span = TextBufferUtilities.CreateFlatSpan(start, int.MaxValue, buffer);
			return new AutoTypeSmartTag(session, start, view, buffer, num3);
		}
		return null;
	}

	public bool IsEphemeral => false;

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			yield return new ConvertAutoTypeAction(this);
		}
	}

	public void Dispose()
	{
	}

	private class ConvertAutoTypeAction : IUniversalSmartTagAction
	{
		private AutoTypeSmartTag owner;

		public ConvertAutoTypeAction(AutoTypeSmartTag owner)
		{
			this.owner = owner;
		}

		public void Invoke()
		{
			try
			{
				// The resolver's Location is the end of the replaced range; the text between the
				// keyword and it must hold only spacing and declarator symbols.
				SourceFileSession.AutoExpressionInfo info = owner.session.ResolveAutoExpression(owner.start.Line, owner.start.CharOffset, owner.buffer);
				if (string.IsNullOrEmpty(info.Result.Type))
				{
					throw new Exception("Cannot determine the 'auto' type. Check source code for errors.");
				}
				IVsTextLines textLines = owner.buffer.GetTextLines();
				if (textLines == null)
				{
					throw new Exception("Cannot get text buffer");
				}
				string text;
				// Re-reads the buffer so a stale start never overwrites text that is no longer
				// `auto`.
				textLines.GetLineText(owner.start.Line, owner.start.CharOffset, owner.start.Line, owner.start.CharOffset + 4, out text);
				if (text != "auto")
				{
					throw new Exception("Source file contents mismatch. Expected: 'auto', got: '" + text + "'");
				}
				textLines.GetLineText(owner.start.Line, owner.start.CharOffset + 4, info.Location.Line, info.Location.CharOffset, out text);
				bool isReference = false;
				if (text != null)
				{
					for (int i = 0; i < text.Length; i++)
					{
						// Only the last character other than space or '\n' decides the reference
						// flag. " & " and "&& " both give true; "*" gives false. Any identifier
						// character aborts the conversion.
						if (text[i] != ' ' && text[i] != '\n')
						{
							isReference = text[i] == '&';
						}
						if (CharClassifier.IsIdentifierChar(text[i]))
						{
							throw new Exception("Unexpected '" + text + "' between 'auto' and variable name");
						}
					}
				}
				string typeName = info.Result.Type;
				char lastChar = typeName[typeName.Length - 1];
				// A trailing space keeps the type from joining the following token. Example: type
				// "int" with " &" between gives "int &", written over "auto &".
				if (CharClassifier.IsIdentifierChar(lastChar) || lastChar == '>' || lastChar == ')' || lastChar == ']')
				{
					typeName += " ";
				}
				if (isReference && !typeName.TrimEnd().EndsWith("&"))
				{
					typeName += "&";
				}
				IntPtr intPtr = Marshal.StringToBSTR(typeName);
				try
				{
					TextSpan[] changedSpan = new TextSpan[1];
					// Replaces everything from the keyword through Location. Any '&' in that range
					// is therefore lost unless it was added back to typeName above.
					Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textLines.ReplaceLines(owner.start.Line, owner.start.CharOffset, info.Location.Line, info.Location.CharOffset, intPtr, typeName.Length, changedSpan));
				}
				finally
				{
					// The BSTR is freed whether or not ReplaceLines succeeds.
					Marshal.FreeBSTR(intPtr);
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and reported here and never leave Invoke.
				owner.session.SmartTagsLog.LogException(ex, null);
				CppLanguageService.CppLanguageServiceObject.ReportException(ex, false);
			}
		}

		public bool Enabled => true;

		public string Text => "Convert 'auto' to explicit type specification";

		public System.Drawing.Image Image => VisualGDBLanguageServices.Resources.bulb16;

		public IUniversalSmartTagAction[] NestedActions => null;
	}
}
