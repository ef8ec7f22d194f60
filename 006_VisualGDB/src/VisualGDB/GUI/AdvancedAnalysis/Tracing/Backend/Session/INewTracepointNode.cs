/*
 * One candidate tracepoint in the picker: location info, icon, name, checked and favorite state,
 * source location, size summary and location tip text.
 */
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface INewTracepointNode
	{
		ITracepointInfo Location { get; }
		TracepointTypeIcon Icon { get; }
		bool IsChecked { get; }
		string Name { get; }
		bool IsFavorite { get; set; }
		FileAndLine SourceLocation { get; }
		string SizeSummary { get; }
		string LocationTip { get; }
	}
}
