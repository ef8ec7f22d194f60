/*
 * Turns an AdvancedWatchRequest into a watch item through a single factory method.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IAdvancedWatchFactory
	{
		IAdvancedWatchItem CreateWatch(AdvancedWatchRequest request);
	}
}
