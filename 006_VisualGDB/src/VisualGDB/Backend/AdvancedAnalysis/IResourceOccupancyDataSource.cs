/*
 * Supplies occupancy records for a range given by a ulong start and size. It also provides the WPF
 * brushes used for normal, merged and text rendering.
 */
using System.Collections.Generic;
using System.Windows.Media;


namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IResourceOccupancyDataSource : IRealTimeWatchDataSource
	{
		IEnumerable<ResourceOccupancyRecord> GetRecords(ulong start, ulong size);
		Brush NormalBrush { get; }
		Brush MergedBrush { get; }
		Brush TextBrush { get; }
	}
}
