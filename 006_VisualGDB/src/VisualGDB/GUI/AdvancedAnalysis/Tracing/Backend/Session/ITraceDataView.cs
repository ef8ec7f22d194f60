/*
 * A named, removable table or graph view that is also a trace index collection.
 */
using GalleRio;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITraceDataView: ITraceIndexCollection, ITraceDataViewBase
	{
		string Name { get; set; }
		TraceDataViewKind Kind { get; set; }
		void Remove();
	}
}
