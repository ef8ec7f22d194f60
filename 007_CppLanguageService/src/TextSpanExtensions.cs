/*
 * Converts between the editor's TextSpan, SourceCoordinates and SourceSpan, and wraps a few text
 * view and text buffer calls. The compare methods classify a point against a span, and ReplaceText
 * and GetSelectedRange turn a failing HRESULT into an exception.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using System.Collections.Generic;
using GalleRio;
using System.Windows.Forms;

public static class TextSpanExtensions
{
	/// <summary>
	/// Builds a zero-width span whose start and end are both the given point.
	/// </summary>
	public static TextSpan ToTextSpan(this SourceCoordinates z)
	{
		return new TextSpan() { iStartLine = z.Line, iEndLine = z.Line, iStartIndex = z.CharOffset, iEndIndex = z.CharOffset };
	}

	/// <summary>
	/// The checks run in order, so an end equal to the point is decided before start is looked at.
	/// With the point at (5,10): end (5,3) gives Separate; start and end both (5,10) give Inside;
	/// start (5,2) and end (5,10) give Right; start (5,11) and end (5,12) give SeparateAfter; start
	/// (5,10) and end (6,0) give Left; start (5,2) and end (6,0) give Outside.
	/// </summary>
	public static SourceCoordinates.SpanComparisonResult CompareToSpan(this SourceCoordinates _this, SourceCoordinates start, SourceCoordinates end)
	{
		if (end < _this)
			return SourceCoordinates.SpanComparisonResult.Separate;
		else if (end == _this)		// belongs to this - boundary condition
		{
			if (start == end)
				return SourceCoordinates.SpanComparisonResult.Inside;
			return SourceCoordinates.SpanComparisonResult.Right;
		}

		if (start > _this)
			return SourceCoordinates.SpanComparisonResult.SeparateAfter;
		if (start == _this)
			return SourceCoordinates.SpanComparisonResult.Left;

		return SourceCoordinates.SpanComparisonResult.Outside;
	}

	/// <summary>Returns selection in terms of start and end coordinates.</summary>
	public static SourceSpan GetSelectedRange(this IVsTextView textView)
	{
		// GetSelectionSpan writes into an array of one element that the caller supplies, and a
		// failing HRESULT is thrown.
		TextSpan[] span = new TextSpan[1];
		ErrorHandler.ThrowOnFailure(textView.GetSelectionSpan(span));
		return new SourceSpan(new SourceCoordinates(span[0].iStartLine, span[0].iStartIndex), new SourceCoordinates(span[0].iEndLine, span[0].iEndIndex));
	}

	public static ISourceText ToSmartTagSpan(this KeyValuePair<TextSpan, string> _this)
	{
		SourceSpan r = _this.Key.ToSourceRange();
		// The third coordinate comes from SourceSpanTracker.AdvanceCoordinates, applied to the
		// span start and the paired string, rather than from the span end.
		SourceCoordinates end = SourceSpanTracker.AdvanceCoordinates(r.Start, _this.Value);
		return new ISourceText(r.Start, r.End, end);
	}

	public static SourceCoordinates.SpanComparisonResult CompareToTextSpan(this SourceCoordinates _this, TextSpan span)
	{
		SourceCoordinates start = new SourceCoordinates(span.iStartLine, span.iStartIndex);
		SourceCoordinates end = new SourceCoordinates(span.iEndLine, span.iEndIndex);
		return CompareToSpan(_this, start, end);
	}

	public static void ReplaceText(this IVsTextLines _this, SourceSpan code, string replacement)
	{
		// ReplaceLines takes the text as a BSTR, which is freed in finally even when ReplaceLines
		// throws.
		IntPtr wideStr = System.Runtime.InteropServices.Marshal.StringToBSTR(replacement);
		try
		{
			TextSpan[] _updSpan = new TextSpan[1];
			ErrorHandler.ThrowOnFailure(_this.ReplaceLines(code.Start.Line, code.Start.CharOffset, code.End.Line, code.End.CharOffset, wideStr, replacement.Length, _updSpan));
		}
		finally
		{
			System.Runtime.InteropServices.Marshal.FreeBSTR(wideStr);
		}
	}
	
	public static TextSpan ToTextSpanFromRange(this SourceSpan _this)
	{
		return new TextSpan() { iStartLine = _this.Start.Line, iStartIndex = _this.Start.CharOffset, iEndLine = _this.End.Line, iEndIndex = _this.End.CharOffset };
	}

	public static SourceSpan ToSourceRange(this TextSpan code)
	{
		var start = new SourceCoordinates(code.iStartLine, code.iStartIndex);
		var end = new SourceCoordinates(code.iEndLine, code.iEndIndex);
		return new SourceSpan(start, end);
	}
}
