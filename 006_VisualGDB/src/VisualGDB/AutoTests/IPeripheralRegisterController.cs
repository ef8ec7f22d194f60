/*
 * Test-facing control of a register view: filtering, refreshing values, checking and scrolling
 * rows by index, and text search from a starting index.
 */
namespace VisualGDB.AutoTests
{
	public interface IPeripheralRegisterController
	{
		string FilterText { get; set; }
		bool ScopeToFavorites { get; set; }
		void RefreshValues();
		bool IsRowExpanded(int row);
		void ScrollRowIntoView(int row);
		bool AutoRefreshValues { set; }
		IRow FindRowWithText(string path, int startingIndex);
	}
}
