/*
 * Pairs a scalar realtime record with the coordinate at which it was double-clicked, as passed to
 * the constructor.
 */
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.Backend.AdvancedAnalysis
{
	public class HandleDoubleClickArgs
	{
		public ScalarRealtimeRecord Record;
		public ulong ClickCoordinate;

		public HandleDoubleClickArgs(ScalarRealtimeRecord record, ulong clickCoordinate)
		{
			Record = record;
			ClickCoordinate = clickCoordinate;
		}
	}
}
