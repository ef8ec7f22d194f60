/*
 * Reads and replaces the suggestion list for a combo box.
 */
namespace VisualGDB.WPF.Controls
{
	public interface IComboBoxHistoryManager
	{
		string[] GetSuggestions();
		void SetSuggestions(string[] suggestions);
	}
}
