/*
 * Pairs a ulong timestamp with a message string for one real-time event.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public struct RealtimeEventRecord
	{
		public ulong Timestamp;
		public string Message;
	}
}
