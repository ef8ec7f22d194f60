/*
 * Converts between line and column SourceCoordinates and flat buffer offsets, classifies and maps
 * positions against text edits, and reads, inserts and replaces text in an IVsTextLines buffer.
 * The span helpers clamp columns to the line length. CompareSpan and MapPosition together move a
 * tracked position past an edit. InsertLines reuses the buffer's existing line ending and writes
 * through ReplaceText, which passes the string as a BSTR.
 */
using Microsoft;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;
using System;
using System.Runtime.InteropServices;

public static class TextBufferHelpers
{
	/// <summary>
	/// Both ends are clamped to the line length, so the span stays on start.Line; len int.MaxValue
	/// means to end of line.
	/// </summary>
	public static FlatSpan ToFlatSpan(SourceCoordinates start, int len, Microsoft.VisualStudio.Package.Source contents)
	{
		var wrap = contents.GetTextLines();
		if (wrap == null)
			throw new Exception("Cannot get text lines object");
		ErrorHandler.ThrowOnFailure(wrap.GetPositionOfLine(start.Line, out var lineStart));
		ErrorHandler.ThrowOnFailure(wrap.GetLengthOfLine(start.Line, out var lineLength));
		var ret = new FlatSpan();
		ret.Start = lineStart + Math.Min(lineLength, start.CharOffset);
		// With a nonzero column and len int.MaxValue the sum wraps negative, which resets to the
		// line end: a line at offset 100 of length 30 with column 4 gives Start 104 and Length 26.
		int lastOffset = lineStart + Math.Min(start.CharOffset + len, lineLength);
		if (lastOffset < 0)
			lastOffset = lineStart + lineLength;
		ret.Length = lastOffset - ret.Start;
		return ret;
	}

	/// <summary>
	/// Unlike ToFlatSpan, this may cross lines; if end lies before start, the length becomes 0
	/// instead of negative.
	/// </summary>
	public static FlatSpan GetSpanBetween(SourceCoordinates start, SourceCoordinates end, Microsoft.VisualStudio.Package.Source contents)
	{
		var wrap = contents.GetTextLines();
		if (wrap == null)
			throw new Exception("Cannot get text lines object");
		ErrorHandler.ThrowOnFailure(wrap.GetPositionOfLine(start.Line, out var lineStart));
		ErrorHandler.ThrowOnFailure(wrap.GetLengthOfLine(start.Line, out var lineLength));
		var ret = new FlatSpan();
		ret.Start = lineStart + Math.Min(lineLength, start.CharOffset);
		ErrorHandler.ThrowOnFailure(wrap.GetPositionOfLine(end.Line, out lineStart));
		ErrorHandler.ThrowOnFailure(wrap.GetLengthOfLine(end.Line, out lineLength));
		int lastOffset = lineStart + Math.Min(lineLength, end.CharOffset);
		if (lastOffset < ret.Start)
			ret.Length = 0;
		else
			ret.Length = lastOffset - ret.Start;
		return ret;
	}

	/// <summary>
	/// An edit starting exactly at r.End counts as After and one ending exactly at r.Start counts
	/// as Before; anything else, including a pure insertion inside r, is Overlapping.
	/// </summary>
	public static SpanRelation CompareSpan(SourceSpan r, ISourceText change)
	{
		if (change.OldStart >= r.End)
			return SpanRelation.After;
		if (change.OldEnd <= r.Start)
			return SpanRelation.Before;
		return SpanRelation.Overlapping;
	}

	public static SourceCoordinates MapPosition(SourceCoordinates c, ISourceText change)
	{
		// Positions before the edit stay as they are; positions inside the old range are clamped to
		// the new end; otherwise the position keeps its offset from the edit's old end, applied to
		// the new end.
		if (change.OldStart > c)
			return c;
		if (change.OldEnd > c)
			return change.NewEnd > c ? c : change.NewEnd;
		var l = c - change.OldEnd;
		return change.NewEnd + l;
	}

	/// <summary>
	/// A null toInsert becomes empty, so the call then just deletes the range; the BSTR is freed
	/// even when ReplaceLines fails.
	/// </summary>
	public static void ReplaceText(IVsTextLines lines, SourceCoordinates start, SourceCoordinates end, string toInsert)
	{
		TextSpan[] updateResult = new TextSpan[1];
		if (toInsert == null)
			toInsert = "";
		IntPtr toInsertBSTRPtr = Marshal.StringToBSTR(toInsert);
		try
		{
			ErrorHandler.ThrowOnFailure(lines.ReplaceLines(start.Line, start.CharOffset, end.Line, end.CharOffset, toInsertBSTRPtr, toInsert.Length, updateResult));
		}
		finally
		{
			Marshal.FreeBSTR(toInsertBSTRPtr);
		}
	}

	public static string GetLineEnding(this IVsTextLines buffer, int firstLine)
	{
		try
		{
			var lines = new LINEDATA[1];
			int res = buffer.GetLineData(firstLine, lines, null);
			if (ErrorHandler.Failed(res))
				res = buffer.GetLineData(0, lines, null);
			if (ErrorHandler.Succeeded(res))
			{
				try
				{
					switch (lines[0].iEolType)
					{
						case EOLTYPE.eolCR: return "\r";
						case EOLTYPE.eolLF: return "\n";
						case EOLTYPE.eolCRLF: return "\r\n";
						case EOLTYPE.eolUNI_LINESEP: return "\x2028";
						case EOLTYPE.eolUNI_PARASEP: return "\x2029";
						case (EOLTYPE)_EOLTYPE2.eolNEL: return "\x0085";
					}
				}
				finally
				{
					// Line data is released only after a successful GetLineData.
					buffer.ReleaseLineData(lines);
				}
			}
		}
		catch
		{
		}
		return "\r\n";
	}

	public static void InsertLines(this IVsTextLines buffer, int lineNumber, string[] lines, int indentation = 0, IVsTextView view = null)
	{
		int firstLine = lineNumber;
		bool isLastLine = false;
		SourceCoordinates insertLocation = new SourceCoordinates(lineNumber, indentation);
		// A negative lineNumber appends: text goes at the end of the last line and the ending is
		// taken from the line before it.
		if (lineNumber < 0)
		{
			buffer.GetLineCount(out lineNumber);
			lineNumber -= 1;
			buffer.GetLengthOfLine(lineNumber, out var length);
			firstLine = lineNumber - 1;
			insertLocation = new SourceCoordinates(lineNumber, length);
			isLastLine = true;
		}

		var newLine = buffer.GetLineEnding(firstLine);
		// For example, ["a","b"] with "\n" gives "a\nb\n"; when appending, a leading "\n" is added
		// so the text starts on a new line.
		string modifiedLines = string.Join(newLine, lines) + newLine;
		if(isLastLine)
		{
			modifiedLines = newLine + modifiedLines;
		}
		ReplaceText(buffer, insertLocation, insertLocation, modifiedLines);
	}

	public static void InsertLinesIntoFile(CppLanguageEngine engine, string filePath, int lineNumber, string[] lines, int indentation = 0)
	{
		var view = engine.EngineInstance.GetTextViewByFile(filePath, new BraceSpan(lineNumber < 0 ? 0 : lineNumber, 0), true);
		if (view == null)
			throw new Exception("Cannot get a text view for " + filePath);
		ErrorHandler.ThrowOnFailure(view.GetBuffer(out var buffer));
		InsertLines(buffer, lineNumber, lines, indentation, view);
	}

	public static string[] ReadAllLines(this IVsTextLines buffer)
	{
		ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out var count));
		var lines = new string[count];
		for (int i = 0; i < count; i++)
		{
			ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(i, out var len));
			// Each entry holds the line's text up to its length, without the line ending.
			ErrorHandler.ThrowOnFailure(buffer.GetLineText(i, 0, i, len, out lines[i]));
		}
		return lines;
	}

	public enum SpanRelation
	{
		Before = 0,
		After = 1,
		Overlapping = 2,
	}
}
