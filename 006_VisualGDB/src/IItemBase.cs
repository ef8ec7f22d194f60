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
	/// <summary>The folder the set's paths are relative to.</summary>
	DebugContext Context { get; }
	/// <summary>Adds the files (full paths) to the set.</summary>
	void AddFiles(IEnumerable<string> paths);
	/// <summary>Raised when a file leaves the set.</summary>
	event System.EventHandler<StatusEventArgs> ItemChanged;
}
