/*
 * Lets a time unit adjust tick placement: the first large tick and both tick spacings are passed
 * by ref and may be rewritten.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IRealTimeTimeUnit2 : IRealTimeTimeUnit
	{
		void FilterTickValues(ref long firstLargeTick, ref long largeTickDistance, ref long smallTickDistance);
	}
}
