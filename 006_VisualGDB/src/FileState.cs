/// <summary>
/// One version of the text of a file being edited: its lines and the editable ranges handed out
/// over them. When the file is reloaded, its provider invalidates this version and hands out a
/// new one, so statements parsed from the old text stop writing to it.
/// </summary>
public class FileState
{
	public readonly ConfigEditorOptions.LineBuffer Buffer;
	public readonly int Version;
	bool _Invalidated;

	public FileState(ConfigEditorOptions.LineBuffer buffer, int version)
	{
		Buffer = buffer;
		Version = version;
	}

	/// <summary>The current text, with the edits made through its ranges.</summary>
	public string[] Lines => Buffer.Lines;

	/// <summary>False once the file has been reloaded and a newer version handed out.</summary>
	public bool IsValid => !_Invalidated;

	public void Invalidate()
	{
		_Invalidated = true;
	}

	/// <summary>
	/// The editable range over the lines that <paramref name="source"/> spans. A range ending at
	/// the start of a line does not include that line.
	/// </summary>
	public ConfigEditorOptions GetEditRange(TextRange source)
	{
		int first = source.Start.Line;
		int last = source.End.Line;
		if (last > first && source.End.CharOffset == 0)
			last--;
		return Buffer.CreateRange(this, first, last - first + 1);
	}

	/// <summary>
	/// Adds the lines at the end of the file.
	/// </summary>
	public void AppendLines(string[] lines)
	{
		if (lines == null || lines.Length == 0)
			return;
		Buffer.CreateRange(this, Buffer.Lines.Length, 0).SetLines(lines);
	}

	/// <summary>
	/// Inserts the lines before zero-based <paramref name="line"/> (the line count appends them)
	/// and returns the range they occupy; ranges below move down with the text.
	/// </summary>
	public ConfigEditorOptions InsertLines(int line, string[] lines)
	{
		ConfigEditorOptions range = Buffer.CreateRange(this, line, 0);
		range.SetLines(lines);
		return range;
	}

	public override string ToString() => Buffer.FileName + " (version " + Version + ")";
}
