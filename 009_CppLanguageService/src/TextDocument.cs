using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The text shown by a CodeEditorBase, kept as a list of lines (without their line breaks).
/// </summary>
public class TextDocument
{
	/// <summary>A place in the document: a 0-based line and a character offset in it.</summary>
	public struct TextPosition : IComparable<TextPosition>, IEquatable<TextPosition>
	{
		public int pos;
		public int line;

		public TextPosition(int pos, int line)
		{
			this.pos = pos;
			this.line = line;
		}

		public int CompareTo(TextPosition other)
		{
			return line != other.line ? line.CompareTo(other.line) : pos.CompareTo(other.pos);
		}

		public bool Equals(TextPosition other)
		{
			return line == other.line && pos == other.pos;
		}

		public override bool Equals(object obj)
		{
			return obj is TextPosition other && Equals(other);
		}

		public override int GetHashCode()
		{
			return line * 397 ^ pos;
		}

		public override string ToString()
		{
			return string.Format("({0}, {1})", line, pos);
		}
	}

	/// <summary>How text is read from the document (null for the defaults).</summary>
	public class TextOptions
	{
		/// <summary>The line break put between lines; "\n" by default.</summary>
		public string LineBreak = "\n";
	}

	readonly List<string> _Lines = new List<string> { "" };

	/// <summary>The number of lines (at least 1: an empty document has one empty line).</summary>
	public int TotalNumberOfLines => _Lines.Count;

	/// <summary>The whole text, lines joined with "\n". Setting it splits the text at \r\n, \n or \r.</summary>
	public string Text
	{
		get { return string.Join("\n", _Lines); }
		set
		{
			_Lines.Clear();
			_Lines.AddRange(SplitLines(value ?? ""));
		}
	}

	static string[] SplitLines(string text)
	{
		return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
	}

	/// <summary>The text of a line, without its line break.</summary>
	public string GetText(int line)
	{
		return line >= 0 && line < _Lines.Count ? _Lines[line] : "";
	}

	/// <summary>
	/// The length of a line counting its line break (the last line has none), so that adding the
	/// lengths of the lines before one gives the offset where it starts in Text.
	/// </summary>
	public int GetLineLength(int line)
	{
		if (line < 0 || line >= _Lines.Count)
			return 0;
		return _Lines[line].Length + (line < _Lines.Count - 1 ? 1 : 0);
	}

	/// <summary>The position moved inside the document (its line and then its offset clamped).</summary>
	public TextPosition Clamp(TextPosition position)
	{
		int line = Math.Max(0, Math.Min(position.line, _Lines.Count - 1));
		int pos = Math.Max(0, Math.Min(position.pos, _Lines[line].Length));
		return new TextPosition(pos, line);
	}

	/// <summary>The text between two positions (in either order), lines joined with the options' line break.</summary>
	public string GetText(TextPosition start, TextPosition end, TextOptions options)
	{
		string lineBreak = options?.LineBreak ?? "\n";
		start = Clamp(start);
		end = Clamp(end);
		if (end.CompareTo(start) < 0)
		{
			var t = start;
			start = end;
			end = t;
		}
		if (start.line == end.line)
			return _Lines[start.line].Substring(start.pos, end.pos - start.pos);
		var builder = new StringBuilder(_Lines[start.line].Substring(start.pos));
		for (int line = start.line + 1; line < end.line; line++)
			builder.Append(lineBreak).Append(_Lines[line]);
		builder.Append(lineBreak).Append(_Lines[end.line].Substring(0, end.pos));
		return builder.ToString();
	}

	/// <summary>Inserts text (which may hold line breaks) at a position; returns where the inserted text ends.</summary>
	public TextPosition Insert(TextPosition at, string text)
	{
		at = Clamp(at);
		string[] parts = SplitLines(text ?? "");
		string line = _Lines[at.line];
		string head = line.Substring(0, at.pos), tail = line.Substring(at.pos);
		if (parts.Length == 1)
		{
			_Lines[at.line] = head + parts[0] + tail;
			return new TextPosition(at.pos + parts[0].Length, at.line);
		}
		_Lines[at.line] = head + parts[0];
		var inserted = new List<string>();
		for (int i = 1; i < parts.Length - 1; i++)
			inserted.Add(parts[i]);
		inserted.Add(parts[parts.Length - 1] + tail);
		_Lines.InsertRange(at.line + 1, inserted);
		return new TextPosition(parts[parts.Length - 1].Length, at.line + parts.Length - 1);
	}

	/// <summary>Removes the text between two positions (in either order); returns where the removed text started.</summary>
	public TextPosition Delete(TextPosition start, TextPosition end)
	{
		start = Clamp(start);
		end = Clamp(end);
		if (end.CompareTo(start) < 0)
		{
			var t = start;
			start = end;
			end = t;
		}
		string merged = _Lines[start.line].Substring(0, start.pos) + _Lines[end.line].Substring(end.pos);
		_Lines.RemoveRange(start.line + 1, end.line - start.line);
		_Lines[start.line] = merged;
		return start;
	}
}
