using BSPEngine.Tracing;
using MeldeTia;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// Adds tracepoint storage, symbols and side bars to a viewing session, and is an
	/// IRunnableService.
	/// </summary>
	public interface ITracepointCreatingSession: ITraceViewingSession, IRunnableService
	{
		TracepointCache Storage { get; }
		void BeginUpdatingTracepoints(PersistentTracepoint[] changes);
		ISimpleModuleController ModuleController { get; }
		ITracepointsSideBar GetSideBarForDocument(string documentURL);
		SymbolManager SymbolManager { get; }
		TraceTargetParameters TargetParameters { get; }
		ISettingsReader FileManager { get; }
		ITracepointSideBarManager SideBars { get; }
		/// <summary>
		/// Location updates are per file, so one call covers the LineChange records of one file.
		/// </summary>
		void UpdateTracepointLocations(string file, LineChange[] records);
	}
}
