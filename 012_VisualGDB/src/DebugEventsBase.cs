/// <summary>
/// Receives the life cycle of debug sessions from the debug engine: a session is starting, has
/// started, became the active one, is stopping and was closed (final when no session remains).
/// </summary>
internal interface DebugEventsBase
{
	void OnSessionStarting();

	void OnSessionStarted(DebugSession session);

	void OnSessionActivated(DebugSession session);

	void OnSessionStopping();

	void OnSessionClosed(bool final);
}
