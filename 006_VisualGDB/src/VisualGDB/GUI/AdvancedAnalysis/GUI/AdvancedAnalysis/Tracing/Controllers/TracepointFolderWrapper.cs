using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Controllers
{
	/// <summary>
	/// The row of a tracepoint folder; its sub-folders and tracepoints are its child rows.
	/// </summary>
	public class TracepointFolderWrapper : TracepointNodeBase
	{
		public TracepointFolderWrapper(ITracepointNodeHost host, BreakpointSynchronizer folder)
			: base(host, folder.Name)
		{
			Folder = folder;
			IsCollapsed = false;
		}

		public BreakpointSynchronizer Folder { get; }
	}
}
