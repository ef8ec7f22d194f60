using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TextPosition = TextBuffer.TextPosition;

/// <summary>
/// The code editor: a TextEditor that knows the tokens of its text and which brackets pair up
/// (RetokenizeDocument builds both), moves the caret to the next or previous token of a kind,
/// folds and unfolds the multi-line {} blocks, draws highlights and the markers of snippet
/// fields, and lets a snippet session take the Tab key (TabPressed).
/// </summary>
public class TextEditor2 : TextEditor
{
	public delegate void TabPressedHandler(ref bool handled);
	public delegate bool TokenMatcher(string token);

	/// <summary>
	/// Raised for Tab and Shift+Tab before the editor handles the key; a handler that sets handled
	/// keeps the editor from inserting a tab.
	/// </summary>
	public event TabPressedHandler TabPressed;

	struct Token
	{
		public int Line, Start, End;
		public string Text;
	}

	struct Block
	{
		public TextPosition Open, Close;
		public int HiddenLines => Close.Line - Open.Line - 1;
	}

	class Highlight
	{
		public TextPosition Start, End;
		public HighlightStyle Style;
	}

	struct ActiveMarker
	{
		public int Line, Start, End;
		public SyntaxDocument.FieldMarker Marker;
	}

	static readonly Dictionary<string, string> ClosingBrackets = new Dictionary<string, string> { { "(", ")" }, { "[", "]" }, { "{", "}" } };

	readonly List<Token> _Tokens = new List<Token>();
	readonly List<Block> _Blocks = new List<Block>();
	readonly HashSet<int> _FoldedBlockLines = new HashSet<int>();
	readonly Dictionary<int, Highlight> _Highlights = new Dictionary<int, Highlight>();
	readonly List<ActiveMarker> _ActiveMarkers = new List<ActiveMarker>();
	readonly FoldSource _Folds;
	int _NextHighlightId = 1;

	public TextEditor2()
	{
		_Folds = new FoldSource(this);
		VirtualLineSources.Add(_Folds);
		LinesChanged += (sender, begin, end, newEnd) => RetokenizeDocument();
		// Edits within a line leave the pairing to be rebuilt when it is next needed.
		SingleLineChanged += (sender, line, position, removed, inserted) => _Stale = true;
	}

	bool _Stale = true;

	/// <summary>The snippet session running in this editor, if any.</summary>
	internal OccurrenceHighlighter ActiveOccurrenceHighlighter { get; set; }

	#region Tokens and brackets

	/// <summary>
	/// Splits the whole text into tokens (words, numbers, strings, character literals and single
	/// punctuation characters; // and /* */ comments are skipped) and pairs the brackets again.
	/// Folds whose block is gone are opened.
	/// </summary>
	public void RetokenizeDocument()
	{
		_Stale = false;
		_Tokens.Clear();
		_Blocks.Clear();
		bool inComment = false;
		for (int line = 0; line < Buffer.LineCount; line++)
			Tokenize(line, Buffer.GetLine(line) ?? "", ref inComment);

		var open = new Stack<Token>();
		foreach (var token in _Tokens)
		{
			if (ClosingBrackets.ContainsKey(token.Text))
				open.Push(token);
			else if (ClosingBrackets.ContainsValue(token.Text))
			{
				// A closing bracket that does not match the innermost open one is left unpaired.
				if (open.Count > 0 && ClosingBrackets[open.Peek().Text] == token.Text)
				{
					var start = open.Pop();
					if (token.Text == "}" && token.Line > start.Line + 1)
						_Blocks.Add(new Block { Open = new TextPosition(start.Start, start.Line), Close = new TextPosition(token.Start, token.Line) });
				}
			}
		}
		_Blocks.Sort((a, b) => a.Open.Line != b.Open.Line ? a.Open.Line.CompareTo(b.Open.Line) : a.Open.Column.CompareTo(b.Open.Column));
		_FoldedBlockLines.IntersectWith(_Blocks.Select(b => b.Open.Line));
		RebuildVisibleLines();
		Redraw();
	}

	void Tokenize(int line, string text, ref bool inComment)
	{
		int i = 0;
		while (i < text.Length)
		{
			if (inComment)
			{
				int end = text.IndexOf("*/", i, StringComparison.Ordinal);
				if (end < 0)
					return;
				inComment = false;
				i = end + 2;
				continue;
			}

			char c = text[i];
			int start = i;
			if (char.IsWhiteSpace(c))
			{
				i++;
				continue;
			}
			if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
				return;
			if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
			{
				inComment = true;
				i += 2;
				continue;
			}
			if (char.IsLetterOrDigit(c) || c == '_')
			{
				while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
					i++;
			}
			else if (c == '"' || c == '\'')
			{
				i++;
				while (i < text.Length && text[i] != c)
					i += text[i] == '\\' ? 2 : 1;
				i = Math.Min(i + 1, text.Length);
			}
			else
				i++;

			_Tokens.Add(new Token { Line = line, Start = start, End = i, Text = text.Substring(start, i - start) });
		}
	}

	/// <summary>
	/// Moves the caret to the start of the next (forward) or previous token that match accepts,
	/// searching from the caret. With wrap the search goes on from the other end of the text;
	/// with select the selection is extended to the token instead of being dropped. Nothing
	/// happens when no such token exists.
	/// </summary>
	public void GotoMatchingTokens(bool forward, bool wrap, bool select, TokenMatcher match)
	{
		if (_Stale)
			RetokenizeDocument();
		if (_Tokens.Count == 0 || match == null)
			return;

		var caret = CaretPosition;
		int first = forward
			? _Tokens.FindIndex(t => t.Line > caret.Line || t.Line == caret.Line && t.Start > caret.Column)
			: _Tokens.FindLastIndex(t => t.Line < caret.Line || t.Line == caret.Line && t.Start < caret.Column);

		int count = _Tokens.Count;
		int steps = wrap ? count : (first < 0 ? 0 : (forward ? count - first : first + 1));
		if (first < 0)
			first = forward ? 0 : count - 1;

		for (int n = 0; n < steps; n++)
		{
			int index = forward ? (first + n) % count : (first - n + count) % count;
			var token = _Tokens[index];
			if (!match(token.Text))
				continue;

			var anchor = HasSelection ? SelectionAnchor : caret;
			MoveCaret(new TextPosition(token.Start, token.Line), forward ? CaretDirection.Right : CaretDirection.Left);
			SetSelection(select, select ? anchor : CaretPosition);
			return;
		}
	}

	#endregion

	#region Folding

	/// <summary>Folds the first unfolded multi-line {} block that starts at or after the caret's line.</summary>
	public void HideNextUnhiddenBlock()
	{
		if (_Stale)
			RetokenizeDocument();
		int line = CaretPosition.Line;
		foreach (var block in _Blocks)
		{
			if (block.Open.Line >= line && !_FoldedBlockLines.Contains(block.Open.Line))
			{
				_FoldedBlockLines.Add(block.Open.Line);
				RebuildVisibleLines();
				Redraw();
				return;
			}
		}
	}

	/// <summary>Unfolds the first folded block that starts at or after the caret's line.</summary>
	public void ExpandNextHiddenblock()
	{
		int line = CaretPosition.Line;
		foreach (var block in _Blocks)
		{
			if (block.Open.Line >= line && _FoldedBlockLines.Remove(block.Open.Line))
			{
				RebuildVisibleLines();
				Redraw();
				return;
			}
		}
	}

	Block? FoldedBlockAt(int line)
	{
		if (!_FoldedBlockLines.Contains(line))
			return null;
		foreach (var block in _Blocks)
			if (block.Open.Line == line)
				return block;
		return null;
	}

	/// <summary>Hides the lines inside folded blocks and draws the first line with "{...}".</summary>
	class FoldSource : IVirtualLineSource, ILineColorer
	{
		readonly TextEditor2 _Editor;

		public FoldSource(TextEditor2 editor)
		{
			_Editor = editor;
		}

		public int GetInsertedLineCount() => 0;

		public int GetHiddenLineCount() => _Editor._FoldedBlockLines.Sum(l => _Editor.FoldedBlockAt(l)?.HiddenLines ?? 0);

		public int FindNextFoldLine(int line)
		{
			var next = _Editor._FoldedBlockLines.Where(l => l >= line).DefaultIfEmpty(int.MaxValue).Min();
			return next;
		}

		public int GetSkippedLineCount(int line) => 0;

		public void CollectVirtualLines(int line, List<IVirtualLinePainter> painters)
		{
		}

		public int GetVirtualLineCount(int line) => _Editor.FoldedBlockAt(line)?.HiddenLines ?? 0;

		public ILineColorer GetLineColorer(int line) => _Editor._FoldedBlockLines.Contains(line) ? this : null;

		/// <summary>A caret moved into a folded block opens it.</summary>
		public bool UpdateForPosition(int line, int column)
		{
			foreach (var folded in _Editor._FoldedBlockLines.ToArray())
			{
				var block = _Editor.FoldedBlockAt(folded);
				if (block.HasValue && line > block.Value.Open.Line && line < block.Value.Close.Line)
				{
					_Editor._FoldedBlockLines.Remove(folded);
					return true;
				}
			}
			return false;
		}

		public string ColorizeText(string text, out CharacterRange range, out Brush brush)
		{
			int brace = text.LastIndexOf('{');
			string shown = (brace >= 0 ? text.Substring(0, brace) : text) + "{...}";
			range = new CharacterRange(shown.Length - 5, 5);
			brush = Brushes.Gray;
			return shown;
		}

		public void PaintDecoration(Graphics graphics, SizeF charSize, Rectangle bounds, CharacterRange range)
		{
			graphics.DrawRectangle(Pens.Gray, bounds.Left, bounds.Top, Math.Max(1, bounds.Width - 1), Math.Max(1, bounds.Height - 1));
		}

		public TextPosition AdjustCaretForText(string text, TextPosition position)
		{
			int brace = text.LastIndexOf('{');
			if (brace >= 0 && position.Column > brace)
				position.Column = brace;
			return position;
		}
	}

	#endregion

	#region Highlights and field markers

	/// <summary>
	/// Shows a highlight over the range. An existing id moves that highlight; a negative or
	/// unknown id makes a new one. Returns the id to move or remove it with.
	/// </summary>
	public int SetHighlight(int id, TextPosition start, TextPosition end, HighlightStyle style)
	{
		if (id < 0 || !_Highlights.ContainsKey(id))
			id = _NextHighlightId++;
		_Highlights[id] = new Highlight { Start = start, End = end, Style = style ?? new HighlightStyle() };
		Redraw();
		return id;
	}

	/// <summary>Removes a highlight; an unknown id (or -1) is ignored.</summary>
	public void RemoveHighlight(int id)
	{
		if (_Highlights.Remove(id))
			Redraw();
	}

	/// <summary>Shows or hides the marker of a snippet field over columns start to end of the line.</summary>
	public void SetMarkerActive(int line, int start, int end, SyntaxDocument.FieldMarker marker, bool active)
	{
		_ActiveMarkers.RemoveAll(m => m.Line == line && m.Start == start && m.End == end && m.Marker == marker);
		if (active && marker != null)
			_ActiveMarkers.Add(new ActiveMarker { Line = line, Start = start, End = end, Marker = marker });
		InvalidateLine(line);
	}

	/// <summary>
	/// The highlights and active field markers that cover the line, as coloring spans in column
	/// order; where they overlap, the one that starts first keeps the overlapping part.
	/// </summary>
	protected override ColoringSpan[] GetLineColoringInfo(int line)
	{
		var spans = new List<ColoringSpan>();
		int lineLength = Buffer.GetLine(line)?.Length ?? 0;

		foreach (var highlight in _Highlights.Values)
		{
			if (line < highlight.Start.Line || line > highlight.End.Line)
				continue;
			int start = line == highlight.Start.Line ? highlight.Start.Column : 0;
			int end = line == highlight.End.Line ? highlight.End.Column : lineLength;
			if (end > start)
				spans.Add(new ColoringSpan { Start = start, End = end, BackgroundBrush = highlight.Style.Fill, ForegroundBrush = highlight.Style.Text });
		}

		foreach (var marker in _ActiveMarkers)
		{
			if (marker.Line == line && marker.End > marker.Start)
				spans.Add(new ColoringSpan { Start = marker.Start, End = marker.End, BackgroundBrush = marker.Marker.Style.Fill, ForegroundBrush = marker.Marker.Style.Text, Underlined = marker.Marker.Style.Outline != null });
		}

		if (spans.Count == 0)
			return base.GetLineColoringInfo(line);

		spans.Sort((a, b) => a.Start.CompareTo(b.Start));
		var result = new List<ColoringSpan>();
		int covered = 0;
		foreach (var span in spans)
		{
			if (span.End <= covered)
				continue;
			span.Start = Math.Max(span.Start, covered);
			result.Add(span);
			covered = span.End;
		}
		return result.ToArray();
	}

	#endregion

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		if ((keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift)) && TabPressed != null)
		{
			bool handled = false;
			TabPressed(ref handled);
			if (handled)
				return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}
}
