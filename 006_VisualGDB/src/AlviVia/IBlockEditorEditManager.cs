/*
 * Routes typed characters into a document run and exposes or cancels the pending edit.
 */
namespace AlviVia
{
	public interface IBlockEditorEditManager
	{
		void HandleKey(char key, BlockDocument.Run run);
		IPendingBlockEdit ActiveEdit { get; }
		void CancelEdit();
	}
}
