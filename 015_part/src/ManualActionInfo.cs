/// <summary>
/// Records of the completion commits the user makes in one source: each commit gets its own
/// session, holding what the commit asked for (brackets, the bracket typed, and whether the next
/// commit takes the related items as well).
/// </summary>
internal class ManualActionInfo
{
	public Session CreateSession()
	{
		return new Session { extra = new CommitState() };
	}

	public class Session
	{
		public CommitState extra;
		public bool nextCommitAllRelated;
		public char typed;
	}
}
