/*
 * Holds what is saved for one real-time watch: its request, row height and data source name.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public struct SavedRealTimeWatch
	{
		public RealtimeWatchRequest Request;
		public double Height;
		public string DataSourceName;
	}
}
