// Stand-in for the engine side of a project's code database (parsing translation units,
// resolving symbols, indexing and searching). That engine is not part of this build; CodeDatabase
// never creates a DirectoryMatcher here (it refuses), so no database object reaches the
// language service. See DirectoryMatcher.cs for the records the database hands out.
internal partial class DirectoryMatcher
{
	public void Dispose()
	{
	}
}
