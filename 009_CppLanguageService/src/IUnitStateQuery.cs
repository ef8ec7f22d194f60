/// <summary>
/// A query about the state of a translation unit that runs against a project's code database
/// (e.g. how far its indexing got).
/// </summary>
internal interface IUnitStateQuery
{
	int Query(DirectoryMatcher database, SearchFlags flags);
}
