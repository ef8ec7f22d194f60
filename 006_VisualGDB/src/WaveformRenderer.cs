using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// The data of one watch of a saved real-time watch report: a provider with the one source the
/// report recorded for the expression (its type named as the report describes it), so the
/// source index is always 0 and there is nothing to switch to.
/// </summary>
public class WaveformRenderer : IRealtimeDataProvider
{
	public WaveformRenderer(string expression, IRealTimeWatchDataSource dataSource, string sourceTypeName)
	{
		OriginalExpression = expression;
		SelectedDataSource = dataSource;
		SupportedSources = new RealtimeDataSourceType[] { new RealtimeDataSourceType { Name = sourceTypeName } };
	}

	public string OriginalExpression { get; private set; }

	public RealtimeDataSourceType[] SupportedSources { get; private set; }

	public IRealTimeWatchDataSource SelectedDataSource { get; private set; }

	/// <summary>Only the one source exists; setting the index changes nothing but tells bindings to refresh.</summary>
	public int SelectedSourceIndex
	{
		get => 0;
		set
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedSourceIndex)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDataSource)));
		}
	}

	/// <summary>A saved report collects nothing, so pausing only records the state.</summary>
	public bool Paused { get; set; }

	public event PropertyChangedEventHandler PropertyChanged;

	public void DiscardCollectedData() => SelectedDataSource?.DiscardCollectedData();

	/// <summary>The source belongs to the report reader, which disposes it.</summary>
	public void Dispose()
	{
	}
}
