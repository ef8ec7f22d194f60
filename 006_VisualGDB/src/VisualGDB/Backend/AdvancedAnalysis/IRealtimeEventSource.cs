/*
 * Returns timestamped message records for a range given by a ulong start and size.
 */
using System.Collections.Generic;

namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IRealtimeEventSource : IRealTimeWatchDataSource
	{
		IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size);
	}
}
