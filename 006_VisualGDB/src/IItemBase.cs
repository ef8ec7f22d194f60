using System.Collections.Generic;

/// <summary>
/// A set of files shown as one folder of the project tree (e.g. the sources of a target): its
/// identity, name and place among its siblings, its icon and templates, and its files.
/// </summary>
internal interface IItemBase : BuildRequest3, IItemExpandable
{
	string DisplayName { get; }
	/// <summary>
	/// Folders with a lower value are listed first; the files of a folder share its value.
	/// </summary>
	int SortOrder { get; }
	Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers.ItemIcon Icon { get; }
	VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item[] Templates { get; }
	IEnumerable<ChildItemNode> GetChildren();
}
