/*
 * Converts between line/column coordinates, absolute buffer offsets and edit positions in Visual
 * Studio text buffers. It also writes and reads text through IVsTextLines. Span builders clamp
 * coordinates to the actual line length. ClassifySpanPosition and MapCoordinates let callers keep
 * a stored range valid across an edit. The insert helpers reuse the buffer's own line endings and
 * build on ReplaceText. The view-based helpers first open a text view for a file path and then
 * insert there.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;
using System;
using System.Runtime.InteropServices;
using static Microsoft.VisualStudio.ErrorHandler;

public static class TextBufferUtilities
{
	public enum SpanPosition
	{
		Within,
		After,
		Before
	}

	/// <summary>
	/// Start and end are clamped to the start line, so the span never crosses into the next line.
	/// </summary>
	public static FlatSpan CreateFlatSpan(SourceCoordinates start, int length, ITextBuffer buffer)
	{
		IVsTextLines textLines = buffer.GetTextLines();
		if (textLines == null)
		{
			throw new Exception("Cannot get text lines object");
		}
		ThrowOnFailure(textLines.GetPositionOfLine(start.Line, out var piPosition));
		ThrowOnFailure(textLines.GetLengthOfLine(start.Line, out var piLength));
		FlatSpan result = default(FlatSpan);
		result.Start = piPosition + Math.Min(piLength, start.CharOffset);
		int num = piPosition + Math.Min(start.CharOffset + length, piLength);
		// A negative end only arises when CharOffset + length wraps past int.MaxValue; it then
		// means the line end. Example: a line at offset 100 with length 20, char 5 and length
		// int.MaxValue gives Start 105, wraps to negative, End 120, Length 15.
		if (num < 0)
		{
			num = piPosition + piLength;
		}
		result.Length = num - result.Start;
		return result;
	}

	public static FlatSpan CreateFlatSpanBetween(SourceCoordinates start, SourceCoordinates end, ITextBuffer buffer)
	{
		IVsTextLines textLines = buffer.GetTextLines();
		if (textLines == null)
		{
			throw new Exception("Cannot get text lines object");
		}
		ThrowOnFailure(textLines.GetPositionOfLine(start.Line, out var piPosition));
		ThrowOnFailure(textLines.GetLengthOfLine(start.Line, out var piLength));
		FlatSpan result = default(FlatSpan);
		result.Start = piPosition + Math.Min(piLength, start.CharOffset);
		ThrowOnFailure(textLines.GetPositionOfLine(end.Line, out piPosition));
		ThrowOnFailure(textLines.GetLengthOfLine(end.Line, out piLength));
		int num = piPosition + Math.Min(piLength, end.CharOffset);
		// Each end is clamped to its own line. A reversed pair yields an empty span instead of a
		// negative length.
		if (num < result.Start)
		{
			result.Length = 0;
		}
		else
		{
			result.Length = num - result.Start;
		}
		return result;
	}

	/// <summary>
	/// After: the edit starts at or past the range end. Within: the edit's old end is at or before
	/// the range start, so it lies wholly before the range. Before: any overlap.
	/// </summary>
	public static SpanPosition ClassifySpanPosition(SourceRange range, TextChange change)
	{
		if (change.Start >= range.End)
		{
			return SpanPosition.After;
		}
		if (change.OldEnd <= range.Start)
		{
			return SpanPosition.Within;
		}
		return SpanPosition.Before;
	}

	public static SourceCoordinates MapCoordinates(SourceCoordinates position, TextChange change)
	{
		// A position before the edit start stays put; one inside the old range is clamped to the
		// new end; otherwise it keeps its offset from the edit's old end, moved to the new end.
		if (change.Start > position)
		{
			return position;
		}
		if (change.OldEnd > position)
		{
			return change.NewEnd > position ? position : change.NewEnd;
		}
		TextDelta delta = position - change.OldEnd;
		return change.NewEnd + delta;
	}

	public static void ReplaceText(IVsTextLines lines, SourceCoordinates start, SourceCoordinates end, string text)
	{
		TextSpan[] array = new TextSpan[1];
		// A null text becomes an empty insert, so the range is simply deleted.
		text = text ?? "";
		IntPtr intPtr = Marshal.StringToBSTR(text);
		try
		{
			ThrowOnFailure(lines.ReplaceLines(start.Line, start.CharOffset, end.Line, end.CharOffset, intPtr, text.Length, array));
		}
		finally
		{
			Marshal.FreeBSTR(intPtr);
		}
	}

	public static string GetLineEnding(this IVsTextLines textLines, int atLine)
	{
		try
		{
			LINEDATA[] pLineData = new LINEDATA[1];
			int lineData = textLines.GetLineData(atLine, pLineData, null);
			if (Failed(lineData))
			{
				lineData = textLines.GetLineData(0, pLineData, null);
			}
			if (Succeeded(lineData))
			{
				try
				{
					// Any unlisted EOL type, a failed read or an exception yields "\r\n".
					return pLineData[0].iEolType switch
					{
						EOLTYPE.eolCR => "\r", 
						EOLTYPE.eolLF => "\n", 
						EOLTYPE.eolCRLF => "\r\n", 
						EOLTYPE.eolUNI_LINESEP => "\u2028", 
						EOLTYPE.eolUNI_PARASEP => "\u2029", 
						(EOLTYPE)_EOLTYPE2.eolUNI_NEL => "\u0085", 
						_ => "\r\n", 
					};
				}
				finally
				{
					// Line data is released on every path once it was obtained.
					textLines.ReleaseLineData(pLineData);
				}
			}
		}
		catch
		{
		}
		return "\r\n";
	}

	/// <summary>
	/// A negative line appends after the last line. The insert then starts at that line's end and
	/// is prefixed with a line ending so it opens a new line. Each given line is terminated.
	/// Example with CRLF: ["a","b"] becomes "\r\na\r\nb\r\n".
	/// </summary>
	public static void InsertLines(this IVsTextLines lines, int line, string[] newLines, int column = 0, IVsTextView view = null)
	{
		int num = line;
		bool flag = false;
		SourceCoordinates start = new SourceCoordinates(line, column);
		if (line < 0)
		{
			lines.GetLineCount(out line);
			line--;
			int piLength;
			lines.GetLengthOfLine(line, out piLength);
			// The line ending is read from the line before the last one.
			num = line - 1;
			start = new SourceCoordinates(line, piLength);
			flag = true;
		}
		string lineEnding = lines.GetLineEnding(num);
		string text = string.Join(lineEnding, newLines) + lineEnding;
		if (flag)
		{
			text = lineEnding + text;
		}
		ReplaceText(lines, start, start, text);
	}

	public static void InsertLinesIntoView(CppLanguageService.CppLanguageServiceObject service, string filePath, int line, string[] lines, int column = 0)
	{
		IVsTextView view = service.ServiceWrapper.CreateTextView(filePath, new LineColumnRange((line < 0) ? 0 : line, 0), true);
		if (view == null)
		{
			throw new Exception("Cannot get a text view for " + filePath);
		}
		ThrowOnFailure(view.GetBuffer(out var ppTextLines));
		InsertLines(ppTextLines, line, lines, column, view);
	}

	public static void InsertLinesAtCaret(CppLanguageService.CppLanguageServiceObject service, string filePath, string[] lines, bool indent = true)
	{
		IVsTextView iVsTextView = service.ServiceWrapper.CreateTextView(filePath, null, true);
		if (iVsTextView == null)
		{
			throw new Exception("Cannot get a text view for " + filePath);
		}
		ThrowOnFailure(iVsTextView.GetCaretPos(out var piLine, out var piColumn));
		ThrowOnFailure(iVsTextView.GetBuffer(out var textLines));
		ThrowOnFailure(textLines.GetLineText(piLine, 0, piLine, piColumn, out var text));
		// Only the whitespace before the caret is copied. It is added to every line but the first,
		// and the first is inserted at the caret itself. The caller's array is modified in place.
		text = IndentationHelper.GetLeadingWhitespace(text);
		if (indent)
		{
			for (int i = 1; i < lines.Length; i++)
			{
				lines[i] = text + lines[i];
			}
		}
		InsertLines(textLines, piLine, lines, piColumn, iVsTextView);
	}

	/// <summary>
	/// Lines are returned without their line endings.
	/// </summary>
	public static string[] GetAllLines(this IVsTextLines lines)
	{
		ThrowOnFailure(lines.GetLineCount(out var piLineCount));
		string[] array = new string[piLineCount];
		for (int i = 0; i < piLineCount; i++)
		{
			ThrowOnFailure(lines.GetLengthOfLine(i, out var piLength));
			ThrowOnFailure(lines.GetLineText(i, 0, i, piLength, out array[i]));
		}
		return array;
	}
}
