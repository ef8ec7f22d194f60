/*
 * Answers whether a file and line is among the recent lines, and syncs its contents into a grid
 * node collection using the given grouping flags. It raises ContentsChanged when its contents
 * change.
 */
using System;

namespace VisualGDB.Backend.Embedded.Tracing
{
	interface IRecentLinesSnapshot
	{
		event EventHandler ContentsChanged;
		void SyncToNodeCollectionAndRaiseChangeEvents(GridNode.GridNodeCollection coll, NodeKind groupingFlags);
		bool IsLineIncluded(string file, int line);
	}
}
