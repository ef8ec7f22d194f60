/// <summary>
/// Receives what a started process or connection puts out: each line with the stream it came from,
/// then the end of the process with its exit code (null when none is known).
/// </summary>
public interface ControllerBase
{
	void OnTextReceived(IConnection connection, ReceiveSource source, string line);

	void OnPipeClosed(IConnection connection, int? exitCode);
}
