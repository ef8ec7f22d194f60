/// <summary>
/// What a completion commit asks of the text after the committed name. A commit made with Tab,
/// Enter or no key lets the completion list add the call's brackets itself (when brackets are
/// wanted), so that key is not typed after it; a commit made by typing a character leaves the
/// character to be typed unless the committer marks it otherwise.
/// </summary>
internal class CommitState
{
	public bool wantsParens;

	public static CommitState For(char typedChar, bool addParens)
	{
		return new CommitState { wantsParens = addParens && (typedChar == '\0' || typedChar == '\t' || typedChar == '\r' || typedChar == '\n') };
	}
}
