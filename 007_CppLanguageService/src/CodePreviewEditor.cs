/*
 * A WinForms editor control shows a function's text with a block of lines inserted as an editable
 * region, and draws every other line in gray. SetText stores the base text, and LoadLines restores
 * it on each call before inserting a block, so SetText must come first. LoadLines also records the
 * region's start line and length. OnLinesChanged then keeps the length in step with edits, and
 * GetLines reads the region back out. Syntax colors come from TryTokenize, whose style indices 0–3
 * line up with the brush array that ApplyTheme builds.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using GalleRio.CppEngine;

public class CodePreviewEditor : EditorControlBase
{
	/// <summary>
	/// With start -1 and length 0, no line falls inside the region, so all lines draw gray and
	/// GetLines returns an empty array until LoadLines runs.
	/// </summary>
	int previewStartPos = -1, previewLen;
	/// <summary>
	/// Set while LoadLines edits the text, so that its own insertion neither changes the tracked
	/// length nor triggers the cursor-position check.
	/// </summary>
	bool _ignoreChanges;
	
	public CodePreviewEditor() { InitializeComponent(); }

	string originalFnText;
	
	public void SetText(string code) { Text = originalFnText = code; }
	
	public void LoadLines(CodeBlock block, int startLine)
	{
		Text = originalFnText;
		// The region length is the count of block.c, so each loaded block replaces the previous
		// region instead of adding to it.
		int previewLines = block.c.Count;
		this.previewStartPos = startLine;
		this.previewLen = previewLines;
		
		try
		{
			base.p(false);
			// The flag is set inside try so the finally block clears it even if an insertion call
			// throws.
			_ignoreChanges = true;
			
			u(new TextBuffer2.TextPosition(0, startLine), default(TextBuffer2.TextPosition), true, "\n");
			base.r5(new TextBuffer2.TextPosition(0, startLine), f6.UpdateMode.Shaded);
			
			base.g3(block);
			base.m1();
		}
		finally
		{
			_ignoreChanges = false;
		}

		for (int i=0; i<previewLines; i++)
			base.w5(startLine + i);
		
		base.i7();
		// For example, start 10 and length 6 give center 13, and the value passed is 13 minus half
		// of k9, clamped at zero.
		int center = previewStartPos + previewLen / 2;
		base.c2(Math.Max(0, center - k9 / 2));
	}

	protected override void OnLinesChanged(TextBuffer2.TextPosition startPos, TextBuffer2.TextPosition endPos, TextBuffer2.TextPosition last)
	{
		base.OnLinesChanged(startPos, endPos, last);
		if (_ignoreChanges)
			return;

		// Only a change lying wholly inside the region adjusts the length. For example, endPos.c
		// 12 and last.c 14 add 2, while a change that would push the length below zero is ignored.
		if (startPos.c >= this.previewStartPos && endPos.c < previewStartPos + this.previewLen)
		{
			int added = last.c - endPos.c;
			if (added < -previewLen)
				return;
			previewLen += added;
		}
	}
	
	public struct LineMatch
	{
		public int LineIndex;
		public string Text;
	}
	
	public LineMatch FindLine(int requiredPos, bool findNext, int targetPos, bool adjustIndent, int indent, bool indentOption)
	{
		TextBuffer2 buffer = (TextBuffer2)base.h1();
		int lineStart = 0;
		int lineIndex = -1;
		string bestLine = null;
		string firstNonEmptyLine = null;
		
		for (int line=0; line < buffer.b(); line++)
		{
			int lineEnd = lineStart + buffer.h(line);
			if (lineIndex == -1)
			{
				if (findNext && lineStart > requiredPos)
					lineIndex = line;
				else if (!findNext && lineEnd > requiredPos)
					lineIndex = line;
			}

			if (lineIndex == -1)
			{
				string rawText = buffer.d1(line);
				string lineText = base.z1(line);
				// Keeps the latest line before the match whose two text forms differ in length; it
				// is used as text only when no line ends past targetPos.
				if (rawText.Length != lineText.Length)
					firstNonEmptyLine = lineText;
			}

			if (lineEnd > targetPos && bestLine == null)
				bestLine = base.z1(line);
				
			if (bestLine != null && lineIndex != -1)
				break;
			lineStart = lineEnd;
		}
		
		if (lineIndex == -1)
			lineIndex = findNext ? buffer.b() : 0;

		string newText;
		if (bestLine != null)
		{
			newText = bestLine;
			if (adjustIndent)
				IndentationHelper.ApplyIndent(ref newText, indent, indentOption);
		}
		else if (firstNonEmptyLine != null)
			newText = firstNonEmptyLine;
		else
			newText = "";
		return new LineMatch { Text = newText, LineIndex = lineIndex };
	}

	protected override f6.LineColoring[] GetLineColoringInfo(int line)
	{
		if (line >= previewStartPos && line < previewStartPos + previewLen)
			return base.GetLineColoringInfo(line);
		// A single gray entry spanning the widest range covers every line outside the region.
		return new f6.LineColoring[] { new f6.LineColoring { b = 0, d = int.MaxValue, e = Brushes.Gray } };
	}
	
	protected override void OnCursorMoved(TextBuffer2.TextPosition oldPos, TextBuffer2.TextPosition newPos, bool selectionChanged, f6.CursorChangeArgs reason)
	{
		base.OnCursorMoved(oldPos, newPos, selectionChanged, reason);
		bool disable = false;
		if (!_ignoreChanges)
		{
			if (newPos.c < previewStartPos || newPos.c >= previewStartPos + previewLen)
				disable = true;
			else if (selectionChanged)
			{
				if (base.h9().c < previewStartPos || base.h9().c >= previewStartPos + previewLen)
					disable = true;
			}

			// On the region's last line, a column past its final character also counts as out of
			// bounds. For example, with a line of length 8, column 8 gives 8 > 7.
			if (newPos.c == previewStartPos + previewLen -1)
				if (newPos.j > base.r1(newPos.c).Length - 1)
					disable = true;
		}
		base.p(disable);
	}

	public event KeyDownHandler KeyHandled;
	/// <summary>
	/// A subscriber sets disable to true to stop the default key handling.
	/// </summary>
	public delegate void KeyDownHandler(KeyEventArgs e, ref bool disable);
	
	protected override void OnKeyDown(KeyEventArgs e)
	{
		bool disable = false;
		KeyDownHandler handler = KeyHandled;
		if (handler != null)
			handler(e, ref disable);
		if (!disable)
			base.OnKeyDown(e);
	}
	
	Tokenizer _completionEngine = null;
	internal void SetTokenizer(Tokenizer eng) { this._completionEngine = eng; }
	
	/// <summary>
	/// Returns false when no tokenizer is set or when tokenizing throws. The int position passes
	/// through the TokenKind cast only to match the ref parameter, and the value comes back
	/// unchanged.
	/// </summary>
	public static bool TryTokenize(Tokenizer eng, int currentPos, string code, om.ColorSink stylesProc, out int outputStartPos, bool includeNamespace)
	{
		outputStartPos = currentPos;
		try
		{
			if (eng == null)
				return false;

			outputStartPos = currentPos;
			Tokenizer.TokenKind pos = (Tokenizer.TokenKind)currentPos;
			Tokenizer.Token[] items = eng.e(code, ref pos, includeNamespace);
			outputStartPos = (int)pos;
			
			foreach (Tokenizer.Token t in items)
			{
				int i=0;
				// Keywords and preprocessor tokens map to 1, string and char literals to 2,
				// comments to 3, and all other kinds to 0.
				switch (t.d)
				{
					case Tokenizer.TokenKind.Keyword: case Tokenizer.TokenKind.Preprocessor: i = 1; break;
					case Tokenizer.TokenKind.StringLiteral: case Tokenizer.TokenKind.CharLiteral: i = 2; break;
					case Tokenizer.TokenKind.Comment: i = 3; break;
				}
				stylesProc.c(i, t.b, t.c);
			}
			
			return true;
		}
		catch
		{
			return false;
		}
	}
					
	System.ComponentModel.IContainer components;
	
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}
	
	void InitializeComponent()
	{
		this.SuspendLayout();
		base.n(true);
		this.Name = "CodePreviewEditor";
		base.j(new om.TokenHandler(this.BasicColoringNoComments));
		this.ResumeLayout(false);
	}

	static SolidBrush BrushOrFallback(Color color, Color fallbackColor)
	{
		// An unset (default) color falls back to the given color.
		return new SolidBrush(color == default(Color) ? fallbackColor : color);
	}
	
	internal static void ApplyTheme(EditorControlBase editor, CodeVisualSettings visualSettings, params Control[] otherControls)
	{
		// Colors apply only when both background and text color are set; the brush array is
		// rebuilt either way.
		if (visualSettings.TextEditorBackground != default(Color) && visualSettings.NormalText != default(Color))
		{
			editor.BackColor = visualSettings.TextEditorBackground;
			editor.ForeColor = visualSettings.NormalText;
			foreach (var c in otherControls)
				c.BackColor = visualSettings.TextEditorBackground;
		}

		editor.m = new Brush[] {
					BrushOrFallback(editor.ForeColor, editor.ForeColor),
	 				BrushOrFallback(visualSettings.Keyword, editor.ForeColor),
					BrushOrFallback(visualSettings.String, editor.ForeColor),
					BrushOrFallback(visualSettings.Comment, editor.ForeColor)
 				};
	}

	/// <summary>
	/// Registered in InitializeComponent; it returns false until SetTokenizer supplies a tokenizer.
	/// </summary>
	bool BasicColoringNoComments(int pstart, string text, om.ColorSink handler, out int endPos)
	{
		return TryTokenize(_completionEngine, pstart, text, handler, out endPos, true);
	}
	
	public string[] GetLines()
	{
		string[] lines = new string[previewLen];
		for (int i=0; i<previewLen; i++)
			lines[i] = base.r1(previewStartPos + i);
		return lines;
	}
}
