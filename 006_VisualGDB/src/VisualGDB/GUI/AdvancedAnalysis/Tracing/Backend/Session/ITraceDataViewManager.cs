/*
 * Owns the data views of a trace viewing session. It creates views of a given kind, looks them up
 * by unique ID, and loads indexed rows for a set of field stores. It also manages indexing through
 * a status message, reindexing when needed, stopping, and a completion event.
 */
using System;
using System.ComponentModel;
using GalleRio;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITraceDataViewManager: INotifyPropertyChanged, ITraceDataViewOwner
	{
		ITraceDataView[] Views {get;}
		ITraceDataView CreateNewDataView(TraceDataViewKind kind);
		ITraceIndexCollection ProvideKeyIndexCollection();
		IndexedTraceDataRow[] LoadData(ITraceFieldStore[] indexes);
		BasicStatusMessage IndexingStatus { get; }
		void ReindexDataIfNeeded();
		void StopIndexing();
		event EventHandler IndexingCompleted;
		ITraceViewingSession Session { get; }

		void LocateMatchingEvents(RecordedVariableNode node);
		ITraceIndexCollection LocateViewByUniqueID(string id);
		bool CanRefresh { get; }
	}
}
