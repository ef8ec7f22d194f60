/*
 * Adds a single Message string to a real-time watch data source, with property-change
 * notification.
 */
using System.ComponentModel;


namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IFixedMessageDataSource : IRealTimeWatchDataSource, INotifyPropertyChanged
	{
		string Message { get; }
	}
}
