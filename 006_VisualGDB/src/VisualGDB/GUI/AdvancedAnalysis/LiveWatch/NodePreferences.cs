using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	/// <summary>
	/// What is remembered of a Live Watch node between sessions: its expression, formatter,
	/// expansion, plotting, favorite and breakpoint settings. IsSuspended holds the inverse of the
	/// node's suspended state, so the default (true) means "not suspended".
	/// </summary>
	public class NodePreferences
	{
		public string UniqueID;
		public string FormattedValue;
		public string SelectedFormattter;
		public bool ChildrenCollapsed = true;
		public bool IsSuspended = true;
		public bool IsPlotting;
		public bool IsFavorite;
		public ScalarCondition BreakpointCondition;
	}
}
