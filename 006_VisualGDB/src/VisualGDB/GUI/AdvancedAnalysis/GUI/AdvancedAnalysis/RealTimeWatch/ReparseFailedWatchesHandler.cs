/*
 * Callback signature that passes only the sender, with no event data.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public delegate void ReparseFailedWatchesHandler(object sender);
}
