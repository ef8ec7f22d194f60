using System.Collections.Generic;

/// <summary>
/// A set of project files shown as one folder of the tree (for example the files a project
/// subsystem keeps in its settings): its name, its place among the other sets and its files.
/// </summary>
internal interface IItemBase : BuildRequest3, IItemExpandable
{
	string DisplayName { get; }

	/// <summary>
	/// Files of sets with a lower value are listed first.
	/// </summary>
	int SortOrder { get; }

	IEnumerable<ChildItemNode> GetChildren();
}
