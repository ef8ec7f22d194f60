/// <summary>
/// The saved real-time watch report format (read back by WatchReportReader): each data source of
/// the report is stored with its kind.
/// </summary>
public static class ReportWriter2
{
	public enum DataSourceTypes : uint
	{
		/// <summary>Time a resource (e.g. a function or mutex) was occupied.</summary>
		ResourceOccupancy = 1,
		/// <summary>Values of a scalar sampled over time.</summary>
		ScalarRealtimeData = 2,
		/// <summary>Timestamped event messages.</summary>
		RealtimeEvent = 3,
	}
}
