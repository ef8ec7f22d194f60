/*
 * Collection of field indexes tied to a view manager. CreateIndex adds an index for a field, with
 * a name override and an index to insert before, and reports the inserted position.
 */
using GalleRio;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITraceIndexCollection: ITraceDataViewBase
	{
		ITraceFieldStore[] Indexes { get; }
		ITraceFieldStore CreateIndex(TraceFieldReference field, string nameOverride, ITraceFieldStore beforeIndex, out int insertedPosition);
		ITraceDataViewManager Manager { get; }
		bool EnsureAllFieldsAreIndexed();
	}
}
