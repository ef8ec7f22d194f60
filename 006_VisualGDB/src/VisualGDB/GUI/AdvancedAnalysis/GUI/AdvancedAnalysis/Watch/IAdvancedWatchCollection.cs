/*
 * Contract for a watch collection. It offers a factory, replaces or removes watch nodes, filters
 * the visibility of grid nodes and returns its input node tree.
 */
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	public interface IAdvancedWatchCollection
	{
		IAdvancedWatchFactory Factory { get; }
		void ReplaceWatch(TopLevelWatchNodeBase node, AdvancedWatchRequest request);
		void RemoveWatch(AdvancedWatchNode node);
		GridNode.FilterResult FilterVisibility(GridNode node);
		InputNodeTree GetNodeTree();
	}
}
