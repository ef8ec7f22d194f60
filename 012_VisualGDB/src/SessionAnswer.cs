/// <summary>
/// A yes/no answer the session manager gives about the current session
/// (DebugEventsBase.GetBreakInsteadOfContinue).
/// </summary>
internal class SessionAnswer
{
	public readonly bool Answer;

	public SessionAnswer(bool answer)
	{
		Answer = answer;
	}
}
