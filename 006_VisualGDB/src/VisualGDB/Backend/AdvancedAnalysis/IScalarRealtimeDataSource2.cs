/*
 * Adds double-click handling to a scalar data source, with the details passed in a
 * HandleDoubleClickArgs object.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IScalarRealtimeDataSource2 : IScalarRealtimeDataSource
	{
		void HandleDoubleClick(HandleDoubleClickArgs args);
	}
}
