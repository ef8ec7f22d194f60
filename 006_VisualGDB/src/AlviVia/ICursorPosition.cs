/*
 * Abstract cursor positions that move by keyboard steps, adjust after mouse actions or edits, and
 * can be ordered against each other.
 */
namespace AlviVia
{
	public enum CursorMoveKind
	{
		Left, Right, Up, Down, Home, End, PageUp, PageDown
	}

	public enum MouseCursorActionKind
	{
		Click,
		BeginSelecting,
		SelectForward,
		SelectBackward,
		AfterEdit,
	}

	public interface IAbstractCursorPosition
	{
		IAbstractCursorPosition Move(CursorMoveKind kind);

		IAbstractCursorPosition AdjustPositionFromMouseAction(MouseCursorActionKind kind);
		int CompareTo(IAbstractCursorPosition right);
	}
}
