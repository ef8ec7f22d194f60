/// <summary>
/// A caret movement of a text view that a key stroke asks for; the view works out where the
/// caret ends up (GetPositionAfterMove), so a terminal can move by its own tokens and lines.
/// </summary>
public enum CaretCommand
{
	/// <summary>To the start of the line (Home).</summary>
	MoveLineStart,
	/// <summary>To the end of the line (End).</summary>
	MoveLineEnd,
	/// <summary>To the start of the previous word (Ctrl+Left).</summary>
	MoveWordLeft,
	/// <summary>To the start of the next word (Ctrl+Right).</summary>
	MoveWordRight,
}
