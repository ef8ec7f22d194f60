/// <summary>
/// Keeps the indexes (data views, search indexes, indexed fields) built over a trace's events, so
/// that they are saved with the trace file; HasState tells that there is something to save.
/// </summary>
public partial interface ITraceDataHandler
{
	bool HasState { get; }
}
