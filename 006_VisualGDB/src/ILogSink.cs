/// <summary>
/// Receives the entries that LoggingRouter dispatches.
/// </summary>
public interface ILogSink
{
	void HandleLogEntry(ErrorRecord entry);
}
