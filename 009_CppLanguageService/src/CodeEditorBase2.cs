using System.Drawing;

/// <summary>
/// Records a CodeEditorBase hands to its subclasses: how an edit or move was made, the colour runs
/// of a line and where the caret is.
/// </summary>
public static class CodeEditorBase2
{
	/// <summary>Who made a change: the user (typing, clicking) or the program.</summary>
	public enum EditKind
	{
		User,
		Programmatic,
	}

	/// <summary>A run of a line drawn with one brush: from pos up to (not including) endOfLine.</summary>
	public class LineColoring
	{
		public Brush Brush;
		public int pos;
		public int endOfLine;
	}

	/// <summary>Where the caret is: its position in the document and its rectangle on the screen.</summary>
	public class CursorInfo
	{
		public TextDocument.TextPosition Position;
		public Rectangle Bounds;
		public EditKind Kind;
	}
}
