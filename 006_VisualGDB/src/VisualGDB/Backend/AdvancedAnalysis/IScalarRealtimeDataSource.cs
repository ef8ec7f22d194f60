/*
 * Supplies scalar records for a range given by a ulong start and size. It also gives what a view
 * needs to draw them: minimum and maximum values for scaling, a brush and a display style.
 */
using System.Collections.Generic;
using System.Windows.Media;


namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IScalarRealtimeDataSource : IRealTimeWatchDataSource
	{
		IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size);
		double MinimumValue { get; }
		double MaximumValue { get; }
		Brush NormalBrush { get; }
		ScalarDataDisplayStyle DisplayStyle { get; }
	}
}
