using System;
using System.Collections.Generic;
using ZalmeZa;

/// <summary>
/// Remembers the edits made to a buffer since some text was parsed, so that positions can be
/// translated both ways: from the current ("carbon") text to the parsed ("original") text, to look
/// up parse results, and from the original text to the current one, to show them.
/// </summary>
public class AdornmentSet
{
	/// <summary>
	/// How a position on the boundary of an edit is translated.
	/// </summary>
	[Flags]
	public enum ParseOptions
	{
		None = 0,
		/// <summary>
		/// A position where text was inserted sticks to the end of the inserted text, as an end of
		/// a range does.
		/// </summary>
		Clang = 1,
		/// <summary>
		/// A position where text was inserted sticks to the start of the inserted text, as a start
		/// of a range does.
		/// </summary>
		VisualGDB = 2,
		/// <summary>
		/// A position inside replaced text (e.g. re-indented leading whitespace) is moved to the
		/// start of the replacement instead of failing.
		/// </summary>
		IncludeIndentFromPreviousLine = 4,
	}

	readonly List<TextChange> _Edits = new List<TextChange>();
	readonly object _Lock = new object();

	/// <summary>
	/// Records that the text between start and oldEnd was replaced with text ending at newEnd
	/// (all in the coordinates of the text as it was just before this edit).
	/// </summary>
	public void RecordEdit(SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd)
	{
		// An edit that replaces nothing with nothing moves no position.
		if (start == oldEnd && start == newEnd)
			return;
		lock (_Lock)
			_Edits.Add(new TextChange(start, oldEnd, newEnd));
	}

	/// <summary>
	/// Records a change known only by lines: count lines were inserted after the given line, or
	/// removed after it. Columns are not affected.
	/// </summary>
	public void LineTransformationApplied(TextChange.LineChangeKind kind, int line, int count)
	{
		if (count <= 0)
			return;
		var first = new SourceCoordinates(line + 1, 0);
		var shifted = new SourceCoordinates(line + 1 + count, 0);
		if (kind == TextChange.LineChangeKind.LinesInserted)
			RecordEdit(first, first, shifted);
		else if (kind == TextChange.LineChangeKind.LinesRemoved)
			RecordEdit(first, shifted, first);
	}

	/// <summary>
	/// Translates a position in the current text to the original text. Returns false when the
	/// position lies in text written by an edit (unless snapInsideEdits or
	/// IncludeIndentFromPreviousLine moves it to the edit's start).
	/// </summary>
	public bool TranslateCarbonLocationToOriginal(ref SourceCoordinates position, bool snapInsideEdits, ParseOptions options)
	{
		if (!position.Valid)
			return false;
		bool snap = snapInsideEdits || (options & ParseOptions.IncludeIndentFromPreviousLine) != 0;
		var result = position;
		lock (_Lock)
		{
			// Undo the edits newest first: each edit's NewEnd is in the coordinates after it, its
			// OldEnd in those before it.
			for (int i = _Edits.Count - 1; i >= 0; i--)
			{
				if (!MapThrough(ref result, _Edits[i].Start, _Edits[i].NewEnd, _Edits[i].OldEnd, snap, options, false))
					return false;
			}
		}
		position = result;
		return true;
	}

	/// <summary>
	/// Translates a position in the original text to the current text. Returns Invalid when the
	/// position was inside text that an edit replaced, unless snapInsideEdits is set; with
	/// strictBoundaries, a position exactly where text was inserted also fails.
	/// </summary>
	public SourceCoordinates TranslateFromAlignedLocationToOriginal(SourceCoordinates position, ParseOptions options, bool snapInsideEdits, bool strictBoundaries)
	{
		if (!position.Valid)
			return SourceCoordinates.Invalid;
		bool snap = snapInsideEdits || (options & ParseOptions.IncludeIndentFromPreviousLine) != 0;
		var result = position;
		lock (_Lock)
		{
			foreach (var edit in _Edits)
			{
				if (!MapThrough(ref result, edit.Start, edit.OldEnd, edit.NewEnd, snap, options, strictBoundaries))
					return SourceCoordinates.Invalid;
			}
		}
		return result;
	}

	/// <summary>
	/// True when no edit touched the text between start and end (original coordinates), so that
	/// a range computed from the parsed text still describes the same text.
	/// </summary>
	public bool IsRangeUnchanged(SourceCoordinates start, SourceCoordinates end)
	{
		var newStart = TranslateFromAlignedLocationToOriginal(start, ParseOptions.VisualGDB, false, false);
		var newEnd = TranslateFromAlignedLocationToOriginal(end, ParseOptions.Clang, false, false);
		if (!newStart.Valid || !newEnd.Valid)
			return false;
		TextDelta before = end - start, after = newEnd - newStart;
		return before.Lines == after.Lines && before.Chars == after.Chars;
	}

	/// <summary>
	/// Moves a position through one replacement of [from, oldEnd) by text ending at newEnd.
	/// </summary>
	static bool MapThrough(ref SourceCoordinates position, SourceCoordinates from, SourceCoordinates oldEnd, SourceCoordinates newEnd, bool snap, ParseOptions options, bool strictBoundaries)
	{
		if (position < from)
			return true;
		if (position == from && from == oldEnd)
		{
			// Text was inserted exactly here: the options decide which side the position takes.
			if (strictBoundaries)
				return false;
			if ((options & ParseOptions.Clang) != 0)
				position = newEnd;
			return true;
		}
		if (position == from)
			return true;
		if (position < oldEnd)
		{
			if (!snap)
				return false;
			position = from;
			return true;
		}
		// At or after the replaced text: keep the distance from its end.
		position = newEnd + (position - oldEnd);
		return true;
	}
}
