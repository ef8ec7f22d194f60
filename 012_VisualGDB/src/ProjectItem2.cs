using System;
using System.Collections.ObjectModel;

/// <summary>
/// An item of a project tree that a project hierarchy of the add-in shows (the project node, its
/// folders and files). The hierarchy keeps its own node for each item in the item's tag (n_2/e_2)
/// and follows the item's child list, so items added or removed there show up at once.
/// The other interfaces an item may implement add what it supports: IObservableTreeItem (changing state), IEditableTreeItem
/// (rename, save, delete) and IItemDropTarget (drop target).
/// </summary>
public abstract class ProjectItem2
{
	object m_HierarchyTag;

	/// <summary>The name the tree shows for the item.</summary>
	public abstract string b_2();

	/// <summary>The item's icon (and the icon it shows while expanded) in the project's image list.</summary>
	public abstract OptionalInt b_8();

	/// <summary>The item's children; null for an item that cannot have any (a file).</summary>
	public abstract ObservableCollection<ProjectItem2> k_2();

	/// <summary>The file or folder the item stands for; the default value for items without one.</summary>
	public abstract DocumentLocator g_2();

	/// <summary>The kind of the item, as the hierarchy reports it to the IDE.</summary>
	public abstract HierarchyItemType o_2();

	/// <summary>The handler of the item's commands and context menu; null when it has none.</summary>
	public abstract IItemCommandHandler f_2();

	/// <summary>The property pages the item's browse object shows; null when it has none.</summary>
	internal abstract ProjectPageSource b_4();

	/// <summary>Updates the state the item shows for its file (e.g. after a source control change).</summary>
	public abstract void RefreshState();

	/// <summary>The object the hierarchy keeps for the item (its node), or null before it is shown.</summary>
	public object n_2()
	{
		return m_HierarchyTag;
	}

	public void e_2(object hierarchyTag)
	{
		m_HierarchyTag = hierarchyTag;
	}

	public DocumentLocator GetLocator()
	{
		return g_2();
	}

	public DocumentLocator GetFile()
	{
		return g_2();
	}

	public string GetDisplayName()
	{
		return b_2();
	}

	public ObservableCollection<ProjectItem2> GetChildren()
	{
		return k_2();
	}

	/// <summary>The IDE's type GUID of the item (physical file or folder, virtual folder...).</summary>
	public Guid GetTypeGuid()
	{
		return HierarchyBase.GetGuidForItemType(o_2());
	}
}
