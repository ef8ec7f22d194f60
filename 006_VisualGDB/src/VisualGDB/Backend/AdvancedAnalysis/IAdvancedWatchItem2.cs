/*
 * Extends a watch item with reparse support, stale and error state, and a StateChanged event for
 * changes to that state.
 */
using System;


namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IAdvancedWatchItem2 : IAdvancedWatchItem
	{
		bool CanReparse { get; }
		bool IsStale { get; }
		string ErrorText { get; }

		void Reparse();
		event EventHandler StateChanged;
	}
}
