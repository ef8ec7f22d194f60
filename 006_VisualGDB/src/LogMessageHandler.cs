/// <summary>
/// Handles a log message paired with a session state.
/// </summary>
public delegate void LogMessageHandler(ISessionState state, string message);
