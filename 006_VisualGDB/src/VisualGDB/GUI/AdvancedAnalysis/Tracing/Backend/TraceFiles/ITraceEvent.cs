/*
 * One recorded event: two serial numbers, its stored tracepoint, a timestamp, raw data with its
 * size, and an editable favorite flag and name.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	public interface ITraceEvent
	{
		int SerialNumber { get; }
		int LocalSerialNumber { get;}
		IStoredPhysicalTracepoint Tracepoint { get; }
		TimeSpan ProcessingTimestamp { get; }
		int DataSize { get; }
		byte[] Data { get; }
		bool IsFavorite { get; set; }
		string UserFriendlyName { get; set; }
	}
}
