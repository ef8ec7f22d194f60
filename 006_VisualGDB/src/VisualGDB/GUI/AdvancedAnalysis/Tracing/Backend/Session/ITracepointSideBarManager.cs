/*
 * A show toggle for side bars, plus a write-only suspend flag.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITracepointSideBarManager
	{
		bool ShowSideBars { get; set; }
		bool SuspendSideBars { set; }
	}
}
