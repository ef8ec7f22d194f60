/*
 * Callback signature that passes the sender and a measured tick rate in ticks per second.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public delegate void TicksCalibratedHandler(object sender, long ticksPerSecond);
}
