/*
 * Expands a snippet at the caret, replacing the identifier typed before it, and records the span
 * of each field token as an Occurrence. Tab and Shift+Tab then cycle through those spans: the
 * caret moves, the span may be selected, markers are switched and a single highlight is redrawn.
 * Edits within one line shift or grow the recorded spans, and any multi-line change ends the
 * session. Each editor holds one active instance, because the constructor disposes any earlier
 * one. RequestDispose waits until a running selection step finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// Inserts a snippet and allows navigation over its fields using [TAB], [SHIFT]+[TAB]
/// </summary>
internal class OccurrenceHighlighter : IDisposable
{
	private TextEditor2 ed;
	/// <summary>
	/// True while a field is being selected
	/// </summary>
	bool navigating = false;
	/// <summary>
	/// While handling an event, then we shouldn't dispose ourselves immediately, but later.
	/// </summary>
	bool postponeDisposing = false;

	public class Occurrence
	{
		public SyntaxDocument.Token Token;
		public TextBuffer.TextPosition Start,
		                               End;
		public bool needsRefresh;
		public int Line
		{
			get { return this.Start.Line; }
		}
		public Occurrence(SyntaxDocument.Token token, int line, int start, int end)
		{
			this.Token = token;
			this.Start = new TextBuffer.TextPosition(start, line);
			this.End   = new TextBuffer.TextPosition(end, line);
		}
		public bool HasFlag(SyntaxDocument.TokenCondition a)
		{
			return this.Token.HasCondition(a);
		}
	}

	List<Occurrence> occurrences = new List<Occurrence>();
	/// <summary>
	/// selectedIndex -1 means no field is chosen yet, so the first forward step lands on 0;
	/// highlightId keeps the id returned by SetHighlight and passes it back on every later call and
	/// to RemoveHighlight.
	/// </summary>
	int selectedIndex = -1, highlightId = -1;

	public HighlightStyle highlightStyle
		= new HighlightStyle(
		               System.Drawing.Brushes.Transparent,
		               new System.Drawing.Pen(System.Drawing.Color.FromArgb(150, System.Drawing.Color.Blue), 1f), null);

	public OccurrenceHighlighter(TextEditor2 e, TextBuffer.TextPosition ms, SyntaxDocument smtl)
	{
		this.ed = e;
		if (this.ed.ActiveOccurrenceHighlighter != null)
			this.ed.ActiveOccurrenceHighlighter.Dispose();
		this.ed.ActiveOccurrenceHighlighter = this;

		string tabPrefix = e.GetTabPrefixOfLine(ms.Line);
		System.Text.StringBuilder txt = new System.Text.StringBuilder(1024);
		string line = e.GetLineText(ms.Line);

		// pos walks left from the caret over letters, digits and underscore and stops on the first
		// other character or at -1. For "  foo" with the caret at column 5, pos stops at 1, so the
		// replacement starts at column 2.
		int pos = ms.Column;

		while (--pos >= 0)
		{
			if ("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_".IndexOf(line[pos]) == -1)
				break;
		}

		// With KeepPrefix the replaced range is empty, so the typed word stays and the snippet is
		// inserted after it.
		if ((smtl.Flags & SyntaxDocument.TokenFlags.KeepPrefix) != 0)
			pos = ms.Column - 1;

		int y  = ms.Line;
		// pos2 is the column where the next token lands; the first line starts where the replaced
		// range starts.
		int pos2 = pos+1;
		int i = 0;

		foreach (SyntaxDocument.TokenLine l in smtl.Lines)
		{
			// Lines after the first repeat the original line's leading whitespace plus l.Indent
			// tabs, and each tab counts as one column in pos2.
			if (i++ > 0)
			{
				txt.Append(tabPrefix);
				txt.Append('\t', l.Indent);
				pos2 = tabPrefix.Length + l.Indent;
			}
			foreach (SyntaxDocument.Token j in l.Tokens)
			{
				txt.Append(j.Text);
				if (j.IsField)
				{
					// Field spans lie on one line, from Start to the column just past the token
					// text.
					this.occurrences.Add(new Occurrence(j, y, pos2, pos2+j.Text.Length));
				}
				pos2 += j.Text.Length;
			}
			// The last line gets no line break, so text after the caret stays on the snippet's
			// final line.
			if (i != smtl.Lines.Count)
			{
				txt.Append("\r\n");
				++y;
				pos2 = 0;
			}
		}
		// The text is replaced only after every field span has been computed against the layout it
		// will produce.
		this.ed.ReplaceRange(new TextBuffer.TextPosition(pos+1,ms.Line), ms, false, txt.ToString());

		this.ed.LinesChanged += this.OnLinesChanged;
		this.ed.SingleLineChanged += this.OnSingleLineChanged;

		this.ed.TabPressed += this.OnTabPressed;

		this.SelectOccurrence(false);
	}

	/// <summary>
	/// The index wraps in both directions: with 3 fields, forward from 2 goes to 0 and backward
	/// from 0 goes to 2.
	/// </summary>
	private void SelectOccurrence(bool backward)
	{
		int old = this.selectedIndex;

		if (this.occurrences.Count == 0)
			return;

		if (!backward)
		{
			int i = this.selectedIndex+1;
			this.selectedIndex = i;
			if (i >= this.occurrences.Count)
				this.selectedIndex = 0;
		}
		else
		{
			int i = this.selectedIndex-1;
			this.selectedIndex = i;
			if (i < 0)
				this.selectedIndex = this.occurrences.Count-1;
		}

		this.navigating = true;
		Occurrence current = this.occurrences[this.selectedIndex];
		this.ed.MoveCaret(current.Start, TextBrowserControl.CaretDirection.Unspecified);
		// A field that has already been edited (needsRefresh) is not selected again unless
		// AlwaysSelect is set; NeverSelect overrides both.
		bool select = !current.needsRefresh || current.HasFlag(SyntaxDocument.TokenCondition.AlwaysSelect);
		if (current.HasFlag(SyntaxDocument.TokenCondition.NeverSelect))
			select = false;
		this.ed.SetSelection(select, current.End);

		// Markers are switched only when the index really changes, so with one field repeated Tab
		// leaves its marker active.
		if (this.selectedIndex != old)
		{
			if (old != -1 && this.occurrences[old].Token.Marker != null)
			{
				Occurrence previous = this.occurrences[old];
				this.ed.SetMarkerActive(previous.Line, previous.Start.Column, previous.End.Column, previous.Token.Marker, false);
			}
			if (current.Token.Marker != null)
			{
				this.ed.SetMarkerActive(current.Line, current.Start.Column, current.End.Column, current.Token.Marker, true);
			}
		}

		this.highlightId = this.ed.SetHighlight(this.highlightId, this.occurrences[this.selectedIndex].Start,
		                                        this.occurrences[this.selectedIndex].End, this.highlightStyle);

		this.navigating = false;
		// A disposal requested during this step is carried out now, after navigating has been
		// cleared.
		if (this.postponeDisposing)
		{
			this.Dispose();
		}
	}

	private void OnTabPressed(ref bool handled)
	{
		bool shiftP = (Control.ModifierKeys & Keys.Shift) != 0;
		this.SelectOccurrence(shiftP);
		handled = true;
	}

	/// <summary>
	/// Adjusts the spans on the edited line. Example: a span 10..15 and an edit at column 3 that
	/// removes 2 and inserts 5 ends at 5 ≤ 10, so the span shifts by 3 to 13..18. An edit at 12
	/// that removes 1 and inserts 4 falls inside it, so End becomes 18 and the field is marked
	/// edited.
	/// </summary>
	private void OnSingleLineChanged(TextEditor sender, int line, int start, int charsRemoved, int charsInserted)
	{
		foreach (Occurrence et in this.occurrences)
		{
			// If the lines are different, don't consider the occurrence
			if (line != et.Line)
				continue;

			// How many chars were modified
			int corrections = charsInserted - charsRemoved;

			// If the modification ends before the occurrence, shift the occurrence
			if (start + charsRemoved <= et.Start.Column)
			{
				et.Start.Column += corrections;
				et.End.Column += corrections;
			}
			else
			{
				// Only edits starting after End are skipped, so typing right at End extends the
				// field.
				if (start > et.End.Column)
					continue;

				if (start < et.Start.Column)
				{
					et.Start.Column = start;
				}
				if (start + charsRemoved > et.End.Column)
				{
					et.End.Column = start + charsRemoved;
				}
				et.End.Column += corrections;
				et.needsRefresh = true;
			}

			// If we have modified the selected element, redraw the marker
			if (et == this.occurrences[this.selectedIndex])
			{
				this.highlightId = this.ed.SetHighlight(this.highlightId, et.Start, et.End, this.highlightStyle);
			}
		}
	}

	/// <summary>
	/// Any change across several lines ends the snippet session.
	/// </summary>
	private void OnLinesChanged(TextEditor sender, TextBuffer.TextPosition a, TextBuffer.TextPosition c, TextBuffer.TextPosition b)
	{
		this.Dispose();
	}

	/// <summary>
	/// Callers use this instead of Dispose so that disposal never happens in the middle of a
	/// SelectOccurrence step.
	/// </summary>
	public void RequestDispose()
	{
		if (this.navigating)
		{
			this.postponeDisposing = true;
			return;
		}
		this.Dispose();
	}

	/// <summary>
	/// Detaches all three editor handlers, clears the editor's active reference and removes the
	/// highlight.
	/// </summary>
	public void Dispose()
	{
		this.ed.LinesChanged -= this.OnLinesChanged;
		this.ed.SingleLineChanged -= this.OnSingleLineChanged;
		this.ed.TabPressed -= this.OnTabPressed;

		this.ed.ActiveOccurrenceHighlighter = null;
		this.ed.RemoveHighlight(this.highlightId);
	}
}
