/*
 * Wraps one fixed data source as a realtime data provider that offers a single source type named
 * by typeName. The selection never changes: the SelectedSourceIndex getter returns 0, and its
 * setter only raises change notifications for itself and SelectedDataSource. Discarding collected
 * data is passed on to the wrapped source.
 */
using System.ComponentModel;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public class SingleSourceRealTimeDataProvider : IRealtimeDataProvider, INotifyPropertyChanged
	{
		public SingleSourceRealTimeDataProvider(string expr, IRealTimeWatchDataSource dataSource, string typeName)
		{
			this.OriginalExpression = expr;
			this.SelectedDataSource = dataSource;
			// A one-element list, so index 0 is the only selection.
			this.SupportedSources = new RealtimeDataSourceType[] { new RealtimeDataSourceType() { Name = typeName } };
		}

		#region IRealtimeDataProvider

		public string OriginalExpression { get; private set; }

		public bool Paused { get; set;	}

		public IRealTimeWatchDataSource SelectedDataSource { get;	private set; }

		public int SelectedSourceIndex { get => 0; set { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedSourceIndex))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDataSource))); } }
		
		public RealtimeDataSourceType[] SupportedSources { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		public void DiscardCollectedData()
		{
			SelectedDataSource?.DiscardCollectedData();
		}

		public void Dispose()
		{
		}

		#endregion
	}
}
