using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The lines of a file that one statement occupies, as an editable range: the statement reads
/// them, writes its new text over them or removes them. All ranges of one file share the file's
/// line buffer (<see cref="LineBuffer"/>), so an edit that changes the line count moves the
/// ranges below it. Several names of the same calls are used by the editors: SetLines,
/// ReplaceLines and CommitModifiedLines; Remove and MarkDeleted; FirstLine and Line.
/// </summary>
public class ConfigEditorOptions
{
	/// <summary>The text of one file being edited, with the ranges handed out over it.</summary>
	public class LineBuffer
	{
		readonly List<string> _Lines;
		readonly List<ConfigEditorOptions> _Ranges = new List<ConfigEditorOptions>();

		public readonly string FileName;

		public LineBuffer(string fileName, IEnumerable<string> lines)
		{
			FileName = fileName;
			_Lines = new List<string>(lines ?? new string[0]);
		}

		/// <summary>The current text, with all edits applied.</summary>
		public string[] Lines => _Lines.ToArray();

		/// <summary>Set by any edit; the owner clears it once the file is saved.</summary>
		public bool IsModified { get; set; }

		/// <summary>Raised after every edit of the text.</summary>
		public event EventHandler Changed;

		/// <summary>A range over <paramref name="lineCount"/> lines starting at zero-based <paramref name="firstLine"/>.</summary>
		public ConfigEditorOptions CreateRange(FileState file, int firstLine, int lineCount)
		{
			if (firstLine < 0 || lineCount < 0 || firstLine + lineCount > _Lines.Count)
				throw new ArgumentOutOfRangeException(nameof(firstLine), string.Format("Lines {0}-{1} are outside {2}", firstLine + 1, firstLine + lineCount, FileName));
			var range = new ConfigEditorOptions(file, this, firstLine, lineCount);
			_Ranges.Add(range);
			return range;
		}

		internal string[] Read(ConfigEditorOptions range) => _Lines.Skip(range.FirstLine).Take(range.LineCount).ToArray();

		internal void Replace(ConfigEditorOptions range, string[] lines)
		{
			int oldCount = range.LineCount;
			_Lines.RemoveRange(range.FirstLine, oldCount);
			_Lines.InsertRange(range.FirstLine, lines);
			int delta = lines.Length - oldCount;
			range.LineCount = lines.Length;
			// Ranges that start below the edited one move with the text.
			if (delta != 0)
				foreach (var other in _Ranges)
					if (!ReferenceEquals(other, range) && other.FirstLine >= range.FirstLine + oldCount)
						other.FirstLine += delta;
			IsModified = true;
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Where the range lies.</summary>
	public struct RangeSource
	{
		public string FileName;
		public int Line;

		public override string ToString() => FileName + ":" + (Line + 1);
	}

	readonly LineBuffer _Buffer;

	/// <summary>The version of the file the range was made for; StatementSet compares it with its current one.</summary>
	public readonly FileState File;

	/// <summary>Zero-based index of the range's first line in the current text.</summary>
	public int FirstLine { get; private set; }

	public int LineCount { get; private set; }

	public bool IsDeleted { get; private set; }

	ConfigEditorOptions(FileState file, LineBuffer buffer, int firstLine, int lineCount)
	{
		File = file;
		_Buffer = buffer;
		FirstLine = firstLine;
		LineCount = lineCount;
	}

	public int Line => FirstLine;

	public RangeSource Source => new RangeSource { FileName = _Buffer.FileName, Line = FirstLine };

	public string[] ReadLines()
	{
		if (IsDeleted)
			return new string[0];
		return _Buffer.Read(this);
	}

	/// <summary>Writes <paramref name="lines"/> over the range; an empty array keeps the range but clears its text.</summary>
	public void SetLines(string[] lines)
	{
		if (IsDeleted)
			throw new InvalidOperationException("The statement at " + Source + " has been removed");
		_Buffer.Replace(this, lines ?? new string[0]);
	}

	public void ReplaceLines(string[] lines) => SetLines(lines);

	public void CommitModifiedLines(string[] lines) => SetLines(lines);

	/// <summary>Removes the statement's lines; with <paramref name="removeLines"/> unset they are left blank instead.</summary>
	public void Remove(bool removeLines)
	{
		if (IsDeleted)
			return;
		_Buffer.Replace(this, removeLines ? new string[0] : Enumerable.Repeat("", LineCount).ToArray());
		IsDeleted = true;
	}

	public void MarkDeleted(bool removeLines) => Remove(removeLines);

	public override string ToString() => Source.ToString();
}
