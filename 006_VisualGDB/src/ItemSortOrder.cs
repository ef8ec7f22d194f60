/// <summary>
/// How the item nodes that a DebugContext makes sort among their siblings in the project tree:
/// by the tree's default order, by name, as a newly added file, as a folder imported into the
/// project, or as items that no folder filter takes over. Files written against other versions of
/// the tree name some of these by letters (b, c, d).
/// </summary>
public enum ItemSortOrder
{
	Default = 0,
	Alphabetical = 1,
	NewFile = 2,
	ImportedFolder = 3,
	NotIntercepted = 4,

	b = Alphabetical,
	c = Default,
	d = Alphabetical,
}
