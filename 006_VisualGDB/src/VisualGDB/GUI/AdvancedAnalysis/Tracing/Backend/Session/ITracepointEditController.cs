/*
 * Change-notifying controller for editing tracepoints. It starts and finishes adding new
 * tracepoints, creates popup configurators, clears pending changes for deleted locations and
 * resets settings. It also navigates to the selected tracepoint or error source, and exposes
 * display filters and the current name, detail and error-link flag.
 */
using System.ComponentModel;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITracepointEditController : INotifyPropertyChanged
	{
		bool MustDisplay { get; }
		string CompletionPrompt { get; }
		void Complete(bool apply);
		INewTracepointController NewTracepointController { get; }
		ITraceItemConfigurator Configurator { get; }

		/// <summary>
		/// The options default to null when omitted; the call returns the new-tracepoint
		/// controller.
		/// </summary>
		INewTracepointController BeginAddingNewTracepoints(AddTracepointOptions rq = null);
		void FinishAddingNewTracepoints(bool apply);
		void ClearPendingChangesForDeletedTracepoints(PersistentTracepointLocation[] locations);
		void ResetSettingsForEditedTracepoint();
		void GoToSelectedTracepoint();
		bool PreviewTracepointLocations { get; set; }
		IPopupTracepointConfigurator CreatePopupConfigurator(ITracepointItem tracepoint, TraceTargetBase rq = null);
		void GoToErrorSource();
		bool ShowFavoriteItemsOnly { get; set; }
		bool ShowCheckedItemsOnly { get; set; }
		string TracepointName { get; }
		string TracepointDetail { get; }
		bool TracepointDetailIsAnErrorLink { get; }

		void SetFolderForNewTracepoints(BreakpointSynchronizer folder);
	}
}
