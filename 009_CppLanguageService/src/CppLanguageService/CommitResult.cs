namespace CppLanguageService
{
	/// <summary>
	/// What building a completion set leaves open: the suggestion list session shown to the user.
	/// A null result means the completion was committed at once and no list is shown.
	/// </summary>
	public abstract class CommitResult
	{
		protected CommitResult()
		{
		}
	}
}
