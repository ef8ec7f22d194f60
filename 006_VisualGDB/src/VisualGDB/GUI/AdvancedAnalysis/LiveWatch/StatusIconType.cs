/*
 * Three status icons: live, paused or updating.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	public enum StatusIconType
	{
		Live,
		Paused,
		Updating,
	}
}
