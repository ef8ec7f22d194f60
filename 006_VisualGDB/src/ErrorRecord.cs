using System;

/// <summary>
/// One log entry as LoggingRouter hands it to its sinks.
/// </summary>
public struct ErrorRecord
{
	public Logger2 Logger;
	public DateTime Time;
	public string Message;
	public Exception Exception;
}
