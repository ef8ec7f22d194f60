/*
 * Converts between the Visual Studio text manager's TextSpan and the engine's SourceCoordinates,
 * SourceRange and TextChange. It also wraps reading the selection and replacing lines so that
 * failing HRESULTs become exceptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

public static class TextSpanExtensions
{
	public static Microsoft.VisualStudio.TextManager.Interop.TextSpan ToTextSpan(this SourceCoordinates coords)
	{
		// Builds an empty span whose start and end are the same point.
		return new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = coords.Line, iEndLine = coords.Line, iStartIndex = coords.CharOffset, iEndIndex = coords.CharOffset };
	}

	public static SourceCoordinates.SpanComparisonResult ComparePosition(this SourceCoordinates position, SourceCoordinates start, SourceCoordinates end)
	{
		// The checks run in order, testing end before start. A position past the end gives
		// SpanPreceeds; one equal to the end gives SpanPointsAt when the span is empty, else
		// SpanEndsAt. A position before the start gives SpanFollows, one equal to the start gives
		// SpanStartsAt, and anything else is SpanContains.
		if (end < position)
			return SourceCoordinates.SpanComparisonResult.SpanPreceeds;
		if (end == position)
		{
			if (start == end)
				return SourceCoordinates.SpanComparisonResult.SpanPointsAt;
			return SourceCoordinates.SpanComparisonResult.SpanEndsAt;
		}
		if (start > position)
			return SourceCoordinates.SpanComparisonResult.SpanFollows;
		if (start == position)
			return SourceCoordinates.SpanComparisonResult.SpanStartsAt;
		return SourceCoordinates.SpanComparisonResult.SpanContains;
	}

	public static SourceRange GetSelection(this IVsTextView view)
	{
		Microsoft.VisualStudio.TextManager.Interop.TextSpan[] spans = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
		// The one-element array receives the selection; ThrowOnFailure turns a failing HRESULT
		// into an exception.
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetSelectionSpan(spans));
		return new SourceRange(new SourceCoordinates(spans[0].iStartLine, spans[0].iStartIndex), new SourceCoordinates(spans[0].iEndLine, spans[0].iEndIndex));
	}

	public static TextChange ToTagUpdate(this KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> edit)
	{
		SourceRange range = ToRange(edit.Key);
		// The new end is found by advancing from the old start over the replacement text; the
		// TextChange holds the start, the old end and the new end.
		SourceCoordinates newEnd = SpanEditor.AdvancePosition(range.Start, edit.Value);
		return new TextChange(range.Start, range.End, newEnd);
	}

	public static SourceCoordinates.SpanComparisonResult CompareToSpan(this SourceCoordinates position, Microsoft.VisualStudio.TextManager.Interop.TextSpan span)
	{
		SourceCoordinates start = new SourceCoordinates(span.iStartLine, span.iStartIndex);
		SourceCoordinates end = new SourceCoordinates(span.iEndLine, span.iEndIndex);
		return ComparePosition(position, start, end);
	}

	public static void ReplaceText(this IVsTextLines lines, SourceRange range, string text)
	{
		// The BSTR is freed in finally even when ReplaceLines throws; the length passed is
		// text.Length.
		IntPtr bstr = Marshal.StringToBSTR(text);
		try
		{
			Microsoft.VisualStudio.TextManager.Interop.TextSpan[] changedSpan = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(lines.ReplaceLines(range.Start.Line, range.Start.CharOffset, range.End.Line, range.End.CharOffset, bstr, text.Length, changedSpan));
		}
		finally
		{
			Marshal.FreeBSTR(bstr);
		}
	}

	public static Microsoft.VisualStudio.TextManager.Interop.TextSpan ToTextSpanFromRange(this SourceRange range)
	{
		// Line and index fields map one to one, with no adjustment; ToRange below performs the
		// reverse conversion.
		return new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = range.Start.Line, iStartIndex = range.Start.CharOffset, iEndLine = range.End.Line, iEndIndex = range.End.CharOffset };
	}

	public static SourceRange ToRange(this Microsoft.VisualStudio.TextManager.Interop.TextSpan span)
	{
		SourceCoordinates start = new SourceCoordinates(span.iStartLine, span.iStartIndex);
		SourceCoordinates end = new SourceCoordinates(span.iEndLine, span.iEndIndex);
		return new SourceRange(start, end);
	}
}
