using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// A text buffer that can be edited: text is inserted and replaced within lines, lines are
/// removed, joined and appended. Like every text buffer it always holds at least one line; once
/// all lines have been removed, that line is an empty placeholder that the next appended line
/// takes over, so a buffer filled by AppendLine holds exactly the appended lines.
/// </summary>
public class EditableTextBuffer : TextBuffer
{
	const string DefaultLineSeparator = "\r\n";

	bool _Placeholder = true;

	/// <summary>Raised after every edit.</summary>
	public event EventHandler Changed;

	public EditableTextBuffer()
	{
	}

	public EditableTextBuffer(IEnumerable<string> lines)
	{
		foreach (var line in lines)
			AppendLine(line);
	}

	void OnChanged(bool placeholder = false)
	{
		_Placeholder = placeholder;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Replaces <paramref name="length"/> characters of the line from <paramref name="column"/>
	/// (-1 for the rest of the line) with <paramref name="text"/>, which must not contain line
	/// breaks, and returns the characters it replaced (for undoing the edit).
	/// </summary>
	public string ReplaceInLine(int line, int column, int length, string text, EditKind kind)
	{
		string current = Lines[line];
		column = Math.Max(0, Math.Min(column, current.Length));
		if (length < 0 || column + length > current.Length)
			length = current.Length - column;
		string removed = current.Substring(column, length);
		Lines[line] = current.Substring(0, column) + (text ?? "") + current.Substring(column + length);
		OnChanged();
		return removed;
	}

	/// <summary>
	/// Removes <paramref name="count"/> lines from <paramref name="firstLine"/>; removing every line
	/// leaves the empty placeholder line.
	/// </summary>
	public void RemoveLines(int firstLine, int count)
	{
		if (count <= 0 || firstLine >= Lines.Count)
			return;
		count = Math.Min(count, Lines.Count - firstLine);
		Lines.RemoveRange(firstLine, count);
		if (Lines.Count == 0)
		{
			Lines.Add("");
			OnChanged(true);
		}
		else
			OnChanged();
	}

	/// <summary>
	/// Appends the next line to <paramref name="line"/> and removes it.
	/// </summary>
	public void JoinWithNext(int line)
	{
		if (line + 1 >= Lines.Count)
			return;
		Lines[line] += Lines[line + 1];
		Lines.RemoveAt(line + 1);
		OnChanged();
	}

	/// <summary>
	/// The text from <paramref name="start"/> to <paramref name="end"/> (exclusive), with the
	/// lines joined by <paramref name="lineSeparator"/> (CR LF when null).
	/// </summary>
	public string GetText(TextPosition start, TextPosition end, string lineSeparator)
	{
		lineSeparator = lineSeparator ?? DefaultLineSeparator;
		if (TextPosition.IsLess(end, start))
		{
			var tmp = start;
			start = end;
			end = tmp;
		}
		start = Clamp(start);
		end = Clamp(end);
		if (start.Line == end.Line)
			return Lines[start.Line].Substring(start.Column, end.Column - start.Column);

		var result = new StringBuilder(Lines[start.Line].Substring(start.Column));
		for (int i = start.Line + 1; i < end.Line; i++)
			result.Append(lineSeparator).Append(Lines[i]);
		result.Append(lineSeparator).Append(Lines[end.Line].Substring(0, end.Column));
		return result.ToString();
	}

	/// <summary>
	/// Inserts <paramref name="text"/> (which may span several lines, with CR LF, LF or CR
	/// breaks) at <paramref name="position"/> and returns the position right after it. Whether
	/// the edit merges with the previous one for undo is up to the editor, so
	/// <paramref name="merge"/> does not change the text.
	/// </summary>
	public TextPosition InsertText(TextPosition position, string text, bool merge)
	{
		position = Clamp(position);
		if (string.IsNullOrEmpty(text))
			return position;

		string[] parts = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
		string line = Lines[position.Line];
		string head = line.Substring(0, position.Column), tail = line.Substring(position.Column);

		if (parts.Length == 1)
		{
			Lines[position.Line] = head + parts[0] + tail;
			OnChanged();
			return new TextPosition(position.Column + parts[0].Length, position.Line);
		}

		Lines[position.Line] = head + parts[0];
		var inserted = new List<string>();
		for (int i = 1; i < parts.Length - 1; i++)
			inserted.Add(parts[i]);
		string last = parts[parts.Length - 1];
		inserted.Add(last + tail);
		Lines.InsertRange(position.Line + 1, inserted);
		OnChanged();
		return new TextPosition(last.Length, position.Line + parts.Length - 1);
	}

	/// <summary>
	/// Adds <paramref name="text"/> as a new last line (taking over the empty placeholder line
	/// when the buffer has none yet).
	/// </summary>
	public void AppendLine(string text)
	{
		if (_Placeholder && Lines.Count == 1 && Lines[0].Length == 0)
			Lines[0] = text ?? "";
		else
			Lines.Add(text ?? "");
		OnChanged();
	}

	/// <summary>
	/// The same as AppendLine: adds <paramref name="text"/> as a new last line.
	/// </summary>
	public void Append(string text) => AppendLine(text);

	/// <summary>
	/// Removes every line, leaving the empty placeholder line.
	/// </summary>
	public void Clear() => RemoveLines(0, Lines.Count);

	/// <summary>
	/// Adds <paramref name="text"/> at the end of the buffer.
	/// </summary>
	public TextPosition AppendText(string text)
	{
		int last = Lines.Count - 1;
		return InsertText(new TextPosition(Lines[last].Length, last), text, false);
	}

	/// <summary>The position after the last character.</summary>
	public TextPosition End => new TextPosition(Lines[Lines.Count - 1].Length, Lines.Count - 1);

	/// <summary>The whole text, with the lines joined by CR LF.</summary>
	public string Text => string.Join(DefaultLineSeparator, Lines);

	TextPosition Clamp(TextPosition position)
	{
		int line = Math.Max(0, Math.Min(position.Line, Lines.Count - 1));
		int column = Math.Max(0, Math.Min(position.Column, Lines[line].Length));
		return new TextPosition(column, line);
	}
}
