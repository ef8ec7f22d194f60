using VisualGDB.Backend.AdvancedBuildLogs;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The build logs to show in the build log window after a build: all of them, the one to show
	/// first, why they are shown and the repair cache of the solution.
	/// </summary>
	public class LogSelectionArgs
	{
		public AdvancedBuildLog[] AllLogs;
		public AdvancedBuildLog DefaultToShow;
		public BuildCompletionReason Reason;
		public AdvancedBuildRepairController.Cache Solution;
	}
}
