/*
 * Navigable items: GoTo takes a GoToType, and a quote item adds colored text blocks.
 */
namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public interface ICodeExplorerQuoteItem : INavigableItem
	{
		GalleRio.IntelliSense.ColoredTextBlockCollection ColoredBlocks { get; }
	}

	public interface INavigableItem
	{
		void GoTo(GoToType type);
	}

	public enum GoToType
	{
		Definition,
		Declaration,
		DoubleClick,
		SelectionUpdated
	}
}
