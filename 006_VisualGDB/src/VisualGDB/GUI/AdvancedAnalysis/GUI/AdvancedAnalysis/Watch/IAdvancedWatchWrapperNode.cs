/*
 * Lets a node expose the advanced watch item it wraps.
 */
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	public interface IAdvancedWatchWrapperNode
	{
		IAdvancedWatchItem Watch { get; }
	}
}
