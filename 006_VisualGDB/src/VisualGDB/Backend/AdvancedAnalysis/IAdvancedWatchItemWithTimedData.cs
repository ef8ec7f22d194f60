/*
 * Exposes a watch's timed data source together with an event raised when that source changes.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IAdvancedWatchItemWithTimedData
	{
		ITimedDataSource TimedDataSource { get; }
		event System.EventHandler TimedDataSourceChanged;
	}
}
