/*
 * Exposes a single read-write checked flag.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	public interface ICheckableFunction
	{
		bool IsChecked { get; set; }
	}
}
