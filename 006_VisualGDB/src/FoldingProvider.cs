/*
 * Tracks collapsed code folds for TextBrowserControl, keyed by the line that shows the collapsed
 * text. A fold is found from LineTokenizer segments: an opening segment paired with a segment on
 * another line, or a stretchesEnd opening segment that begins the next line, which folds onto the
 * line above it. FoldMarginColumn paints a box per foldable line and calls ToggleFold on a click.
 * Each FoldRecord then acts as that line's ILineColorer, replacing the folded text with a label
 * and the tail of the closing line. ShiftFolds re-keys folds after edits, and
 * RemoveFoldsContaining opens folds around a position.
 */
using System.Collections.Generic;
using System.Drawing;

class FoldingProvider : TextBrowserControl.IVirtualLineSource
{
	LineTokenizer tokenizer;

	public FoldingProvider(LineTokenizer tokenizer)
	{
		this.tokenizer = tokenizer;
	}

	enum FoldKind
	{
		None,
		Start,
		Collapsed,
		Middle
	}

	internal class FoldMarginColumn : ICellRenderer
	{
		const int BoxSize = 10;

		const int LineOffset = 1;

		const int TickInset = 2;

		FoldingProvider provider;

		public FoldMarginColumn(FoldingProvider provider)
		{
			this.provider = provider;
		}

		public void Paint(Graphics graphics, Rectangle bounds, SizeF charSize, int startRow, int columnOffset, int rowCount, TextBrowserControl editor)
		{
			float top = bounds.Top;

			for (int i = 0; i < rowCount; top += charSize.Height, i++)
			{
				// Only real text lines get a fold mark; virtual rows and rows with line -1 are
				// drawn as None.
				int lineNumber = editor.VisibleLineSlots[i].LineNumber;
				FoldKind kind = FoldKind.None;

				if (editor.VisibleLineSlots[i].VirtualLine == null && lineNumber != -1)
				{
					kind = this.provider.GetFoldKind(lineNumber);
				}

				// boxTop centres the 10 px box in the row, so a 16 px row gives 3 and the box
				// spans 3 to 13.
				int boxTop = ((int)charSize.Height - BoxSize) / 2;
				int x = bounds.Left + 1 + 5;

				switch (kind)
				{
					case FoldKind.None:
					case FoldKind.Middle:
						// The vertical line is drawn for None too, so the margin shows one
						// continuous line. Middle adds a tick to the right edge where a multi-line
						// block closes.
						graphics.DrawLine(Pens.Black, x, top, x, top + charSize.Height);

						if (kind != FoldKind.Middle)
						{
							break;
						}

						graphics.DrawLine(Pens.Black, x, top + charSize.Height / 2f, bounds.Right, top + charSize.Height / 2f);

						break;
					case FoldKind.Start:
					case FoldKind.Collapsed:
						graphics.DrawLine(Pens.Black, x, top, x, top + boxTop);
						graphics.DrawRectangle(Pens.Black, x - 5, top + boxTop, 10f, 10f);
						graphics.DrawLine(Pens.Black, x, top + boxTop + 10f, x, top + charSize.Height);
						// This bar forms a minus, and Collapsed adds a vertical bar to turn it
						// into a plus.
						graphics.DrawLine(Pens.Black, x - 3, top + boxTop + 5f, x + 3, top + boxTop + 5f);

						if (kind != FoldKind.Collapsed)
						{
							break;
						}

						graphics.DrawLine(Pens.Black, x, top + boxTop + 2f, x, top + boxTop + 10f - 2f);

						break;
				}
			}
		}

		public int GetRequiredWidth(TextBrowserControl editor, Graphics graphics, int lineCount)
		{
			return 12;
		}

		public bool HandleMouseDown(Point location, TextBrowserControl editor, int column, int line, SizeF charSize, int row)
		{
			LineTokenizer.Segment end;

			if (editor.VisibleLineSlots[row].VirtualLine == null && this.provider.ToggleFold(editor.VisibleLineSlots[row].LineNumber, editor, out end, false))
			{
				// After a new fold is made, end holds its closing segment. A caret inside the
				// folded lines is then moved to column 0 of the line above the opening segment.
				if (end != null && editor.CaretPosition.Line <= end.LineNumber && editor.CaretPosition.Line >= end.Pair.LineNumber)
				{
					editor.MoveCaret(new TextBuffer.TextPosition(0, end.Pair.LineNumber - 1), TextBrowserControl.CaretDirection.Unspecified);
				}

				editor.RebuildVisibleLines();
				editor.RecalculateLayout();
				editor.Redraw();
			}

			return true;
		}
	}

	class FoldRecord : TextBrowserControl.ILineColorer
	{
		FoldingProvider owner;

		public readonly LineTokenizer.Segment StartSpan;

		public readonly LineTokenizer.Segment EndSpan;

		/// <summary>
		/// True when the opening segment begins the line below the fold line. That hides one more
		/// line, and FoldStartLine becomes StartLine - 1.
		/// </summary>
		bool startsOnPreviousLine;

		/// <summary>
		/// Blank lines after the closing line that are hidden with the fold, taken from
		/// CountTrailingBlankLines.
		/// </summary>
		int trailingLines;

		public FoldRecord(LineTokenizer.Segment startSpan, LineTokenizer.Segment endSpan, FoldingProvider owner, bool startsOnPreviousLine, int trailingLines)
		{
			this.startsOnPreviousLine = startsOnPreviousLine;
			this.owner = owner;
			this.StartSpan = startSpan;
			this.EndSpan = endSpan;
			this.trailingLines = trailingLines;
		}

		public int HiddenLineCount
		{
			get
			{
				return this.EndSpan.LineNumber - this.StartSpan.LineNumber + (this.startsOnPreviousLine ? 1 : 0) + this.trailingLines;
			}
		}

		public int FoldStartLine
		{
			get
			{
				return this.StartSpan.LineNumber - (this.startsOnPreviousLine ? 1 : 0);
			}
		}

		public int StartLine
		{
			get
			{
				return this.StartSpan.LineNumber;
			}
		}

		public int EndLine
		{
			get
			{
				return this.EndSpan.LineNumber;
			}
		}

		public int StartColumn
		{
			get
			{
				return this.StartSpan.start;
			}
		}

		public int EndColumn
		{
			get
			{
				return this.EndSpan.end;
			}
		}

		public override string ToString()
		{
			return string.Format("({0}) - ({1})", this.StartSpan, this.EndSpan);
		}

		public string ColorizeText(string txt, out CharacterRange chr, out Brush brush)
		{
			int num = 0;
			// num is the column where the label starts. It is the opening span's start for End and
			// its end for Whole, and any other boundary leaves 0.
			LineTokenizer.SegmentStyle.Boundary boundary = this.StartSpan.style.startBoundary;

			if (boundary != LineTokenizer.SegmentStyle.Boundary.End)
			{
				if (boundary != LineTokenizer.SegmentStyle.Boundary.Start)
				{
					if (boundary == LineTokenizer.SegmentStyle.Boundary.Whole)
					{
						num = this.StartSpan.end;
					}
				}
			}
			else
			{
				num = this.StartSpan.start;
			}

			string text = this.owner.tokenizer.Document.GetLine(this.EndSpan.LineNumber);
			int num2 = text.Length;

			// num2 is where the closing line's tail resumes. It is after the closing span for End
			// and before it for Whole; otherwise it is the line's length, which leaves no tail.
			boundary = this.StartSpan.style.endBoundary;

			if (boundary != LineTokenizer.SegmentStyle.Boundary.End)
			{
				if (boundary != LineTokenizer.SegmentStyle.Boundary.Start)
				{
					if (boundary == LineTokenizer.SegmentStyle.Boundary.Whole)
					{
						num2 = this.EndSpan.start;
					}
				}
			}
			else
			{
				num2 = this.EndSpan.end;
			}

			string str = this.StartSpan.style.label;

			// The label defaults to the style's label. Before and Inside take the text of the next
			// or previous segment out of txt, and Around takes the rest of txt after the opening
			// span.
			switch (this.StartSpan.style.placement)
			{
				case LineTokenizer.SegmentStyle.Placement.Before:

					if (this.StartSpan.order + 1 < this.StartSpan.owner.Segments.Count)
					{
						LineTokenizer.Segment next = this.StartSpan.owner.Segments[this.StartSpan.order + 1];
						str = txt.Substring(next.start, next.end - next.start);
					}

					break;
				case LineTokenizer.SegmentStyle.Placement.Inside:

					if (this.StartSpan.order > 0)
					{
						LineTokenizer.Segment previous = this.StartSpan.owner.Segments[this.StartSpan.order - 1];
						str = txt.Substring(previous.start, previous.end - previous.start);
					}

					break;
				case LineTokenizer.SegmentStyle.Placement.Around:
					str = txt.Substring(this.StartSpan.end);

					break;
			}

			// The result is txt, a space, the opening line from its indent up to num, the label
			// and the tail. For example, txt "if (x)" with a 4-space indent and num 4 puts the
			// label at 6 + 4 - 4 + 1 = 7.
			if (this.startsOnPreviousLine)
			{
				string text2 = this.owner.tokenizer.Document.GetLine(this.StartSpan.LineNumber);
				string text3 = text2.TrimStart(new char[2]
				{
					' ',
					'\t'
				});
				int num3 = text2.Length - text3.Length;
				chr = new CharacterRange(txt.Length + num - num3 + 1, str.Length);
				brush = Brushes.DarkGray;

				return $"{txt} {text2.Substring(num3, num - num3)}{str}{text.Substring(num2)}";
			}

			// The returned range covers just the label, which gets the dark grey brush.
			chr = new CharacterRange(num, str.Length);
			brush = Brushes.DarkGray;

			return $"{txt.Substring(0, num)}{str}{text.Substring(num2)}";
		}

		public void PaintDecoration(Graphics graphics, SizeF charSize, Rectangle bounds, CharacterRange range)
		{
			graphics.DrawRectangle(Pens.DarkGray, bounds);
		}

		public TextBuffer.TextPosition AdjustCaretForText(string txt, TextBuffer.TextPosition position)
		{
			// On the fold's display line only, a caret column at or past txt.Length is pulled back
			// to txt.Length.
			if (position.Line != this.FoldStartLine)
			{
				return position;
			}

			if (position.Column < txt.Length)
			{
				return position;
			}

			return new TextBuffer.TextPosition(txt.Length, position.Line);
		}
	}

	/// <summary>
	/// Keyed by FoldStartLine; ShiftFolds restores this after edits.
	/// </summary>
	private Dictionary<int, FoldRecord> folds = new Dictionary<int, FoldRecord>();

	private FoldKind GetFoldKind(int line)
	{
		bool hasClosing = false;

		if (this.folds.ContainsKey(line))
		{
			return FoldKind.Collapsed;
		}

		if (line >= this.tokenizer.LineCount)
		{
			return FoldKind.None;
		}

		// The current line needs segments of its own. A stretchesEnd opening segment that begins
		// the next line and closes on another line then makes this line a fold start.
		if (line < this.tokenizer.LineCount - 1 && this.tokenizer.GetSegments(line).Count != 0)
		{
			List<LineTokenizer.Segment> nextSegments = this.tokenizer.GetSegments(line + 1);

			if (nextSegments.Count > 0)
			{
				LineTokenizer.Segment first = nextSegments[0];

				if (first.style != null && first.style.stretchesEnd && first.isOpening && first.Pair != null && first.Pair.LineNumber != first.LineNumber)
				{
					return FoldKind.Start;
				}
			}
		}

		int num = -1;

		foreach (LineTokenizer.Segment segment in this.tokenizer.GetSegments(line))
		{
			num++;

			if (segment.style != null && segment.isOpening && segment.Pair != null && segment.Pair.LineNumber != segment.LineNumber)
			{
				// That same segment is skipped on its own line because the line above claims it.
				// Any other opening segment paired on another line makes a Start.
				if (num == 0 && segment.style.stretchesEnd)
				{
					continue;
				}

				return FoldKind.Start;
			}

			// A closing segment paired on another line marks a block's last line, drawn as Middle
			// unless the line also opens a fold.
			if (!segment.isOpening && segment.Pair != null && segment.Pair.LineNumber != segment.LineNumber && segment.Pair.style != null)
			{
				hasClosing = true;
			}
		}

		if (hasClosing)
		{
			return FoldKind.Middle;
		}

		return FoldKind.None;
	}

	private int CountTrailingBlankLines(int line, int maxCount)
	{
		for (int j = 0; j <= maxCount; j++)
		{
			int num = line + j + 1;

			if (num >= this.tokenizer.LineCount)
			{
				return j;
			}

			if (this.tokenizer.Document.GetLine(num).Trim(new char[2]
			{
				' ',
				'\t'
			}).Length != 0)
			{
				return j;
			}
		}

		return maxCount;
	}

	private bool ToggleFold(int line, TextBrowserControl editor, out LineTokenizer.Segment end, bool foldOnly)
	{
		end = null;

		if (line >= this.tokenizer.LineCount)
		{
			return false;
		}

		// An existing fold is opened, except under TryFold (foldOnly), which leaves it and returns
		// false.
		if (this.folds.ContainsKey(line))
		{
			if (foldOnly)
			{
				return false;
			}

			this.folds.Remove(line);

			return true;
		}

		// These checks repeat GetFoldKind's Start rules, so a click folds where the margin shows a
		// box. The style's weight caps how many trailing blank lines are hidden.
		if (line < this.tokenizer.LineCount - 1 && this.tokenizer.GetSegments(line).Count != 0)
		{
			List<LineTokenizer.Segment> nextSegments = this.tokenizer.GetSegments(line + 1);

			if (nextSegments.Count > 0)
			{
				LineTokenizer.Segment first = nextSegments[0];

				if (first.style != null && first.style.stretchesEnd && first.isOpening && first.Pair != null && first.Pair.LineNumber != first.LineNumber)
				{
					this.folds[line] = new FoldRecord(first, first.Pair, this, true, this.CountTrailingBlankLines(first.Pair.LineNumber, first.style.weight));
					end = first.Pair;

					return true;
				}
			}
		}

		int num = -1;

		foreach (LineTokenizer.Segment segment in this.tokenizer.GetSegments(line))
		{
			num++;

			if (segment.style != null && segment.isOpening && segment.Pair != null && segment.Pair.LineNumber != segment.LineNumber)
			{
				if (num == 0 && segment.style.stretchesEnd)
				{
					continue;
				}

				this.folds[line] = new FoldRecord(segment, segment.Pair, this, false, this.CountTrailingBlankLines(segment.Pair.LineNumber, segment.style.weight));
				end = segment.Pair;

				return true;
			}
		}

		return false;
	}

	public int GetInsertedLineCount()
	{
		return 0;
	}

	public int GetHiddenLineCount()
	{
		int num = 0;

		foreach (FoldRecord fold in this.folds.Values)
		{
			num += fold.HiddenLineCount;
		}

		return num;
	}

	public int FindNextFoldLine(int lne)
	{
		int result = int.MaxValue;

		foreach (int foldLine in this.folds.Keys)
		{
			if (foldLine >= lne && foldLine < result)
			{
				result = foldLine;
			}
		}

		return result;
	}

	public int GetSkippedLineCount(int x)
	{
		return 0;
	}

	public void CollectVirtualLines(int line, List<TextBrowserControl.IVirtualLinePainter> painters)
	{
	}

	public int GetVirtualLineCount(int line)
	{
		FoldRecord fold;

		if (!this.folds.TryGetValue(line, out fold))
		{
			return 0;
		}

		return fold.HiddenLineCount;
	}

	public void ShiftFolds(int line, int removedCount, int insertedCount, out bool changed)
	{
		// Positions are read from each record's segments. Folds with a line of -1 are dropped, and
		// folds whose FoldStartLine differs from their key are moved to it.
		Dictionary<int, FoldRecord> dictionary = new Dictionary<int, FoldRecord>();
		List<int> list = new List<int>();

		foreach (KeyValuePair<int, FoldRecord> item in this.folds)
		{
			if (item.Value.FoldStartLine == -1 || item.Value.StartLine == -1 || item.Value.EndSpan.LineNumber == -1)
			{
				list.Add(item.Key);
			}
			else if (item.Value.FoldStartLine != item.Key)
			{
				dictionary[item.Key] = item.Value;
			}
		}

		foreach (int item2 in list)
		{
			this.folds.Remove(item2);
		}

		// All moved keys are removed before any is re-added, so one moved fold cannot overwrite
		// another's old entry.
		foreach (int key in dictionary.Keys)
		{
			this.folds.Remove(key);
		}

		foreach (FoldRecord value in dictionary.Values)
		{
			this.folds[value.FoldStartLine] = value;
		}

		// changed is true when any fold was dropped or re-keyed.
		changed = (list.Count != 0 || dictionary.Count != 0);
	}

	public TextBrowserControl.ILineColorer GetLineColorer(int line)
	{
		FoldRecord result;

		if (!this.folds.TryGetValue(line, out result))
		{
			return null;
		}

		return result;
	}

	internal bool RemoveFoldsContaining(int lne, int cln)
	{
		// Keys are collected first because a Dictionary cannot be changed while it is enumerated.
		List<int> list = new List<int>();

		foreach (KeyValuePair<int, FoldRecord> item in this.folds)
		{
			// The check is inclusive of both ends. For example, a fold from 10:4 to 20:1 is
			// removed for 15:0 or 10:4, but not for 10:3.
			if ((item.Value.StartLine < lne || (item.Value.StartLine == lne && item.Value.StartColumn <= cln)) && (item.Value.EndLine > lne || (item.Value.EndLine == lne && item.Value.EndColumn >= cln)))
			{
				list.Add(item.Key);
			}
			else if (cln == -1 && item.Value.FoldStartLine == lne)
			{
				list.Add(item.Key);
			}
		}

		if (list.Count != 0)
		{
			foreach (int item in list)
			{
				this.folds.Remove(item);
			}

			return true;
		}

		return false;
	}

	public bool UpdateForPosition(int lne, int cln)
	{
		return this.RemoveFoldsContaining(lne, cln);
	}

	public bool RemoveFoldsOnLine(int lne)
	{
		return this.RemoveFoldsContaining(lne, -1);
	}

	public bool TryFold(int lne, TextBrowserControl edt)
	{
		LineTokenizer.Segment end;
		return this.ToggleFold(lne, edt, out end, true);
	}

	/// <summary>
	/// Produces one entry per fold, holding its display line and that line's text, in dictionary
	/// order.
	/// </summary>
	public LineInfo[] GetFoldLines()
	{
		List<LineInfo> list = new List<LineInfo>();

		foreach (FoldRecord value in this.folds.Values)
		{
			list.Add(new LineInfo
			{
				Line = value.FoldStartLine,
				Text = this.tokenizer.Document.GetLine(value.FoldStartLine)
			});
		}

		return list.ToArray();
	}
}
