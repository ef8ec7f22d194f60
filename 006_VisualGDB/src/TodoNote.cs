using ZalmeZa;

/// <summary>
/// A comment found while parsing a source file that starts with one of the to-do keywords: the
/// file, where the keyword stands and the comment text.
/// </summary>
public class TodoNote
{
	public string File;
	public SourceCoordinates Location;
	public string Text;

	public override string ToString() => File + "(" + (Location.Line + 1) + "): " + Text;
}
