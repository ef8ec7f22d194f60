/*
 * Caret contract for a block editor: it turns a line and column into an abstract position, maps
 * that position to document coordinates, keeps it visible, and handles double-click selection and
 * copying.
 */
namespace AlviVia
{
	public interface IBlockEditorCaretManager
	{
		void EnsureLocationVisible(IAbstractCursorPosition coord);
		IAbstractCursorPosition ParseCursorPosition(int line, int col);
		BlockDocument.Coordinates TranslateCursorPosition(IAbstractCursorPosition pos);
		AbstractCursorRange HandleDoubleClick(IAbstractCursorPosition coord);
		bool CopyToClipboard(BlockDocument doc, AbstractCursorRange range);

		bool InsertSpacesBetweenCopiedRuns { get; }
		bool TryHandleTextWithActiveSelection(AbstractCursorRange range, string text);
	}
}
