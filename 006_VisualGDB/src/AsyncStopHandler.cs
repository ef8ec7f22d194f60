/// <summary>
/// Stops a running target (interrupt command, break signal, network packet...). Execute returns
/// whether the request went out.
/// </summary>
public interface AsyncStopHandler
{
	bool IsEnabled { get; }

	bool Execute(IConnection connection, bool flag);
}
