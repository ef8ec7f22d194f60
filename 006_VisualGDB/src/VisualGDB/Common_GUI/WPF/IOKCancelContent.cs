/*
 * Gives an OK/Cancel dialog its window title and a Validate step.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public interface IOKCancelContent
	{
		string WindowTitle { get; }
		void Validate();
	}
}
