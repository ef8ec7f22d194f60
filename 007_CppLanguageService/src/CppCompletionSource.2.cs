internal partial class CppCompletionSource
{
	/// <summary>
	/// Stores the session and the request's line and column, which the derived list sources pass
	/// unchanged into the results they build.
	/// </summary>
	private abstract class ListSourceBase
	{
		protected readonly SourceFileSession session;

		protected readonly int line;

		protected readonly int column;

		protected ListSourceBase(SourceFileSession session, int line, int column)
		{
			this.session = session;
			this.line = line;
			this.column = column;
		}
	}
}
