/*
 * Three visual states for a watch control: active, inactive and not initialized.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public enum WatchControlVisualState
	{
		Active,
		Inactive,
		NotInitialized,
	}
}
