/*
 * Lists sort orders by samples, time or average time; Unsorted is the zero default.
 */
namespace LanlaLix.GUI
{
	public enum FunctionTreeSortMode
	{
		Unsorted,
		InclusiveThenExclusiveSamples,
		ExclusiveThenInclusiveSamples,
		ExclusiveTime,
		InclusiveTime,
		ExclusiveTimeAverage,
		InclusiveTimeAverage,
	}
}
