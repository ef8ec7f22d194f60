/*
 * Combines a timed data source with change notification, an EmptyMessage for when there is no
 * data, and a way to discard collected data.
 */
using System.ComponentModel;


namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IRealTimeWatchDataSource : ITimedDataSource, INotifyPropertyChanged
	{
		string EmptyMessage { get; }
		void DiscardCollectedData();
	}
}
