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

	/// <summary>
	/// For the current session: Answer is true once the advanced memory window took over from the
	/// regular one (reads for the regular window then fail); null without a session.
	/// </summary>
	SessionAnswer GetBreakInsteadOfContinue();
}
