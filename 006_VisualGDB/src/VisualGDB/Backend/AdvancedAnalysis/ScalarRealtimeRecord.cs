/*
 * One scalar sample: a ulong timestamp, a double value and an optional message for that value.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public struct ScalarRealtimeRecord
	{
		public ulong Timestamp;
		public double Value;
		public string OptionalValueMessage;
	}
}
