/*
 * Adds to an advanced watch item a flag for whether it can be expanded.
 */
using VisualGDB.Backend.AdvancedAnalysis;

public interface IAdvancedWatchItemFlags : IAdvancedWatchItem
{
	bool IsExpandable { get; }
}
