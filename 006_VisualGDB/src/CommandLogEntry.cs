/// <summary>
/// A named piece of text (a file's contents or a note) attached to a failed tool run's report.
/// </summary>
public class CommandLogEntry
{
	public readonly string Title;
	public readonly string Contents;
	/// <summary>
	/// True when Contents is a note written by the probe rather than the contents of a real file.
	/// </summary>
	public readonly bool IsNote;

	public CommandLogEntry(string title, string contents, bool isNote)
	{
		Title = title;
		Contents = contents;
		IsNote = isNote;
	}
}
