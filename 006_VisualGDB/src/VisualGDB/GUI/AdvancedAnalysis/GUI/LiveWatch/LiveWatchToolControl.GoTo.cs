using System;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch
{
	/// <summary>
	/// Going from a node (as a code annotation label shows it) to its top-level variable in the window.
	/// </summary>
	public partial class LiveWatchToolControl
	{
		/// <summary>
		/// Selects (and scrolls to) the watched variable that the node's top-level parent stands for,
		/// matched by name or expression; nothing is selected when the window does not watch it.
		/// </summary>
		internal void GoToTopLevelGlobalVariable(LiveWatchNodes.LiveWatchNodeAdapter node)
		{
			if (node == null)
				return;
			while (node.ParentAdapter != null)
				node = node.ParentAdapter;

			string name = node.Node?.Name ?? node.Name;
			foreach (var entry in Controller.Variables)
			{
				if (entry.Name == name || entry.Expression == name)
				{
					Controller.SelectedVariable = entry;
					OnToolWindowActivating();
					return;
				}
			}
		}
	}
}
