/*
 * Offers one expression's data through several possible source types. SelectedSourceIndex picks
 * among SupportedSources, and SelectedDataSource exposes the chosen source. Paused and
 * DiscardCollectedData control collection, property changes are notified, and Dispose releases the
 * provider.
 */
using System.ComponentModel;
using System;


namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IRealtimeDataProvider : INotifyPropertyChanged, IDisposable
	{
		string OriginalExpression { get; }
		RealtimeDataSourceType[] SupportedSources { get; }
		int SelectedSourceIndex { get; set; }
		IRealTimeWatchDataSource SelectedDataSource { get; }
		bool Paused { get; set; }

		void DiscardCollectedData();
	}
}
