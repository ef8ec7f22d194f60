/*
 * Checks whether a tool is missing, and gives a message and actions to offer.
 */
namespace VisualGDB.WPF.Wizards.Controls
{
	public interface ICommonToolCheck
	{
		bool IsToolMissing();
		string Message { get; }
		CommonToolAction[] Actions { get; }
	}
}
