using System.Collections.Generic;

/// <summary>
/// A set of files shown as one folder of the project tree (e.g. the sources of a target): its
/// identity, name and place among its siblings, its icon and templates, and its files.
/// </summary>
internal interface IItemBase : IItemExpandable
{
	string UniqueID { get; }
	string DisplayName { get; }
	/// <summary>
	/// Folders with a lower value are listed first; the files of a folder share its value.
	/// </summary>
	int SortOrder { get; }
	Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers.ItemIcon Icon { get; }
	VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item[] Templates { get; }
	IEnumerable<ChildItemNode> GetChildren();
}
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
