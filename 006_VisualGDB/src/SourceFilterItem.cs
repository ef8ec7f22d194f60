/*
 * Represents a virtual folder (source filter) in the project tree, backed by a
 * VirtualProjectItemFolder in the project settings. SourceFilter mirrors that settings tree with
 * parent links, so virtual paths can be built from folder names. The item binds to a SourceFilter
 * and shows its subfolders and items. Renaming, removing, dropping files onto it or adding a
 * subfilter changes the settings, saves them, and rebuilds the project structure so the tree picks
 * up the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;

internal partial class SourceFilterItem : ProjectItemBase, IEditableItem, IProvidesCommandsForProjectItem, ICMakeProjectItem
{
	public NodeKind ItemKind => NodeKind.Folder;

	public string Tooltip => null;

	public bool CanEdit => true;

	public SourceFilterItem(ProjectBase parent, SourceFilter info) : base(parent, true)
	{
		ObjectType = EnvDTEProjectItemKinds.Folder;
		DisplayName = info.NestedItem.Name;
		Uri = new FilePath(info.VirtualPath);
		CommandHandler = new SourceFilterActions(parent, this);
		ImageIndex = ProjectHost.ImageIndex.Folder_Filter_Closed;
		m_ExpandedImageIndex = ProjectHost.ImageIndex.Folder_Filter_Open;
		m_CurrentSetup = info;

		// Binding to the constructor's own info always succeeds, which fills the node's contents.
		TryBind(info);
	}

	public override bool TryBind(object newInfo)
	{
		SourceFilter info = newInfo as SourceFilter;
		// Rebinding is accepted only for info wrapping the same settings folder; null info or a
		// different folder returns false.
		if (info?.NestedItem != m_CurrentSetup.NestedItem)
			return false;

		m_CurrentSetup = info;
		SetContents(m_CurrentSetup.Children.ToArray());
		return true;
	}

	public override PropertyBag GetProperties()
	{
		return new PropertyBag2(new BrowseObject(this), Name, "Source Filter Properties");
	}

	public void RemoveFolder(bool silent)
	{
		// A top-level filter lives in the settings' VirtualFolders list; a nested one is removed
		// from both its parent's settings folder and the parent's SourceFilter.
		if (m_CurrentSetup.ParentItem == null)
			engine.Settings.VirtualFolders.Remove(m_CurrentSetup.NestedItem);
		else
		{
			m_CurrentSetup.ParentItem.NestedItem.Subfolders.Remove(m_CurrentSetup.NestedItem);
			m_CurrentSetup.ParentItem.Subfolders.Remove(m_CurrentSetup);
		}
		engine.SaveProjectSettings();
		
		engine.ConfigureProjectStructure(interactiveMode: false);
	}

	public void SetName(string label)
	{
		// VirtualPath is computed from the folder names, so the Uri must be rebuilt after the
		// rename.
		DisplayName = m_CurrentSetup.NestedItem.Name = label;
		Uri = new FilePath(m_CurrentSetup.VirtualPath);
		engine.SaveProjectSettings();
	}

	public void OnNameEdited(string label)
	{
	}

	/// <summary>
	/// A move is offered only when every dragged model item is a SourceFileItem2, e.g. three items
	/// with two files give None; an empty drag also gives None.
	/// </summary>
	public DropEffect GetDropEffect(IEnumerable<DataItem> items)
	{
		if (items.FirstOrDefault() != null)
		{
			if (items.Select(item => item.ModelItem).OfType<SourceFileItem2>().Count() == items.Count())
				return DropEffect.Move;
		}
		return DropEffect.None;
	}

	public void DropItems(IEnumerable<DataItem> items, DropEffect state)
	{
		foreach (SourceFileItem2 file in items.Select(item => item.ModelItem).OfType<SourceFileItem2>())
		{
			// Each file is taken out of every virtual folder first, so it ends up listed only in
			// this folder.
			RemoveFileFromFolders(file, engine.Settings.VirtualFolders);
			if (!m_CurrentSetup.NestedItem.Contents.Contains(file.Entry))
				m_CurrentSetup.NestedItem.Contents.Add(file.Entry);
		}
		engine.SaveProjectSettings();
		engine.ConfigureProjectStructure(interactiveMode: false);

		// After rebuilding, the first dragged item that is a ProjectItem is selected.
		ProjectItem firstItem = items.OfType<ProjectItem>().FirstOrDefault();
		if (firstItem != null)
			engine.SelectInUI(firstItem.Uri, false);
	}

	/// <summary>
	/// Walks the folder tree depth-first and removes the entry from every level.
	/// </summary>
	public static void RemoveFileFromFolders(SourceFileItem2 file, IEnumerable<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders)
	{
		foreach (CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder in folders)
		{
			folder.Contents.Remove(file.Entry);
			RemoveFileFromFolders(file, folder.Subfolders);
		}
	}

	private SourceFilter m_CurrentSetup;

	public class BrowseObject
	{
		public BrowseObject(SourceFilterItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		private readonly SourceFilterItem _Item;
	}

	public class SourceFilter : BuildRequest3
	{
		public string FolderName => NestedItem.Name;

		public SourceFilter(CMakeBuildSubsystemSettings.VirtualProjectItemFolder item, SourceFilter parentItem)
		{
			Subfolders = new List<SourceFilter>();
			Subitems = new List<BuildRequest3>();
			// A null folder is rejected, so NestedItem is never null after construction.
			NestedItem = item ?? throw new ArgumentException("folder");
			ParentItem = parentItem;
		}

		public virtual string UniqueID => "vfolder:" + NestedItem?.Name;
		public string VirtualPath => (ParentItem?.VirtualPath ?? "vfolder:/") + "/" + NestedItem?.Name;

		/// <summary>
		/// Subfolders are listed before items.
		/// </summary>
		public IEnumerable<BuildRequest3> Children => Subfolders.Cast<BuildRequest3>().Concat(Subitems);

		public readonly List<SourceFilter> Subfolders;
		public readonly List<BuildRequest3> Subitems;
		public readonly CMakeBuildSubsystemSettings.VirtualProjectItemFolder NestedItem;
		public readonly SourceFilter ParentItem;
	}

	private class SourceFilterActions : AddProjectItemBase
	{
		/// <summary>
		/// Passes no folder path, so the inherited add-new-item action falls back to the project
		/// root.
		/// </summary>
		public SourceFilterActions(ProjectBase manager, SourceFilterItem item) : base(manager, default(FilePath))
		{
			m_Item = item;
		}

		public override bool? GetCheckedState(object sourceItem)
		{
			if (sourceItem is ItemCommand)
			{
				ItemCommand cmd = (ItemCommand)sourceItem;
				// AddFilter is reported as true here, and AddNewItem as false, overriding the base
				// class's true.
				if (cmd == ItemCommand.AddFilter)
					return true;
			}

			if (sourceItem is ContextCommand)
			{
				ContextCommand cmd = (ContextCommand)sourceItem;
				if (cmd == ContextCommand.AddNewItem)
					return false;
			}

			return base.GetCheckedState(sourceItem);
		}

		public override void ExecuteAction(CommandContext args, object sourceItem)
		{
			if (sourceItem is ItemCommand)
			{
				ItemCommand cmd = (ItemCommand)sourceItem;
				if (cmd == ItemCommand.AddFilter)
				{
					var vf = new CMakeBuildSubsystemSettings.VirtualProjectItemFolder() { Name = NewFolderName };
					SourceFilter item = new SourceFilter(vf, m_Item.m_CurrentSetup);

					// The new folder is added both to the settings and to the mirror tree, so its
					// VirtualPath resolves before the structure is rebuilt and selected.
					m_Item.m_CurrentSetup.NestedItem.Subfolders.Add(vf);
					m_Item.m_CurrentSetup.Subfolders.Add(item);
					engine.SaveProjectSettings();

					engine.ConfigureProjectStructure(interactiveMode: false);
					engine.SelectInUI(new FilePath(item.VirtualPath), true);
					return;
				}
			}

			base.ExecuteAction(args, sourceItem);
		}

		private readonly SourceFilterItem m_Item;
	}
}
