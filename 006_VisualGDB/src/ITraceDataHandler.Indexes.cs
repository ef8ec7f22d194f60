using System;
using System.IO;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public partial interface ITraceDataHandler
{
	/// <summary>
	/// Attaches the handler to a loaded trace: createEvent makes the event of an index; the
	/// saved data views, search indexes and indexed fields are restored, and rawIndex (null when
	/// the trace holds none) is the saved index data to read them from.
	/// </summary>
	void Register(ITraceReader reader, Func<int, ITraceEvent> createEvent, string[] dataViews, string[] searchIndexes, string[] indexedFieldTable, Stream rawIndex);

	/// <summary>
	/// Writes the handler's index data at the stream's position when a trace is saved, replacing
	/// the indexLength bytes there and setting indexLength to the new length, and gives back the
	/// data views, search indexes and indexed fields to save with it.
	/// </summary>
	void g1(Stream stream, ref long indexLength, ref string[] dataViews, ref string[] searchIndexes, ref string[] indexedFieldTable);
}
