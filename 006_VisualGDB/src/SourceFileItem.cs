/*
 * A project-tree node for a user-defined virtual folder in the CMake project settings. Each node
 * wraps a VirtualFolder, which pairs a settings folder with its parent and child wrappers. The
 * node supports deleting, renaming, moving linkable items in by drag and drop, and creating
 * subfolders through the nested FolderCreationHandler. Every change edits the settings objects
 * first, then asks the project to rewrite its configuration file and usually to refresh the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VisualGDB.Backend.Subsystems.Build.CMake;

partial class SourceFileItem : ProjectItemNode, IBrowsable, Decoration, IBrowsableItem
{
	VirtualFolder _Folder;

	/// <summary>The name a virtual folder made with New Folder starts with.</summary>
	public const string NewFolderName = "New Folder";

	public ConfigureResult Kind
	{
		get
		{
			return ConfigureResult.Folder;
		}
	}

	public string Items
	{
		get
		{
			return null;
		}
	}

	public bool Toolchain
	{
		get
		{
			return true;
		}
	}

	public SourceFileItem(ProjectBase project, VirtualFolder folder) : base(project, true)
	{
		Source = ItemCategory.None;
		ShortName = folder.Folder.Name;
		ItemPath = new FilePath(folder.FullPath);
		Context = new FolderCreationHandler(project, this);
		base.Metadata = ProjectHost.ImageIndex.Folder_Filter_Closed;
		ExpandedIconIndex = ProjectHost.ImageIndex.Folder_Filter_Open;
		_Folder = folder;
		// Called here to fill the children from the wrapper just stored.
		MatchesSource(folder);
	}

	public override bool MatchesSource(object value)
	{
		VirtualFolder folder = value as VirtualFolder;
		// Nodes are matched by the identity of the settings folder, not its name. On a match, the
		// node adopts the newer wrapper and rebuilds its children.
		if ((object)folder?.Folder != (object)_Folder.Folder)
			return false;

		_Folder = folder;
		UpdateChildren(_Folder.AllChildren.ToArray());
		return true;
	}

	public override BrowseObjectBase Validate()
	{
		return new ItemSet(new BrowseObject(this), Label, "Source Filter Properties");
	}

	public void DeleteSource(bool interactive)
	{
		// A top-level folder lives only in the settings list. A nested one is removed from both
		// the parent's settings list and the parent wrapper's list, so both stay in step.
		if (_Folder.Parent == null)
			Project.CMakeSettings.ProjectModeSettings.VirtualFolders.Remove(_Folder.Folder);
		else
		{
			_Folder.Parent.Folder.Subfolders.Remove(_Folder.Folder);
			_Folder.Parent.Subfolders.Remove(_Folder);
		}

		Project.RequestConfigurationFileUpdate();
		Project.RefreshTree(false);
	}

	public void Rename(string text)
	{
		// FullPath is built from folder names, so the item path has to be recomputed after the
		// name changes.
		ShortName = _Folder.Folder.Name = text;
		ItemPath = new FilePath(_Folder.FullPath);
		Project.RequestConfigurationFileUpdate();
	}

	public void OnRenamed(string text)
	{
	}

	public SetupOptions GetSelectionState(IEnumerable<DataItem> items)
	{
		if (items.FirstOrDefault() != null)
		{
			// Move is offered only for a non-empty selection in which every item's model object is
			// ILinkable.
			if (items.Select(item => item.ModelItem).OfType<ILinkable>().Count() == items.Count())
				return SetupOptions.Move;
		}
		return SetupOptions.None;
	}

	public void AddItems(IEnumerable<DataItem> items, SetupOptions options)
	{
		foreach (ILinkable item in items.Select(i => i.ModelItem).OfType<ILinkable>())
		{
			// The item is first removed from every folder in the tree, so after a move it belongs
			// to exactly one folder.
			RemoveFromFolders(item, Project.CMakeSettings.ProjectModeSettings.VirtualFolders);
			if (!_Folder.Folder.Contents.Contains(item.TargetKey))
				_Folder.Folder.Contents.Add(item.TargetKey);
		}

		Project.RequestConfigurationFileUpdate();
		Project.RefreshTree(false);

		// After the refresh, the first dropped item that is itself a CMake target gets selected.
		CMakeTargetItem target = items.OfType<CMakeTargetItem>().FirstOrDefault();
		if (target != null)
			Project.FileLoader?.Select(target.ItemPath.ToLocation(), false);
	}

	/// <summary>
	/// Recursive over the whole folder tree, removing the key at every level.
	/// </summary>
	public static void RemoveFromFolders(ILinkable item, IEnumerable<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders)
	{
		foreach (CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder in folders)
		{
			folder.Contents.Remove(item.TargetKey);
			RemoveFromFolders(item, folder.Subfolders);
		}
	}

	public class BrowseObject
	{
		readonly SourceFileItem _Item;

		public BrowseObject(SourceFileItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}
	}

	public class VirtualFolder : BuildRequest3
	{
		public readonly CMakeBuildSubsystemSettings.VirtualProjectItemFolder Folder;
		public readonly VirtualFolder Parent;
		public readonly List<VirtualFolder> Subfolders;
		public readonly List<BuildRequest3> Items;

		public string FolderName
		{
			get
			{
				return Folder.Name;
			}
		}

		public VirtualFolder(CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder, VirtualFolder parent)
		{
			Subfolders = new List<VirtualFolder>();
			Items = new List<BuildRequest3>();
			// A null folder throws ArgumentException.
			Folder = folder ?? throw new ArgumentException("folder");
			Parent = parent;
		}

		public virtual string UniqueID
		{
			get
			{
				return "vfolder:" + Folder?.Name;
			}
		}

		public string FullPath
		{
			get
			{
				return (Parent?.FullPath ?? "vfolder:/") + "/" + Folder?.Name;
			}
		}

		public IEnumerable<BuildRequest3> AllChildren
		{
			get
			{
				// Subfolders are listed before items.
				return Subfolders.Cast<BuildRequest3>().Concat(Items);
			}
		}
	}

	/// <summary>
	/// The command handler attached to each virtual-folder node. It enables New Folder and disables
	/// the normal add-new-item command on these nodes.
	/// </summary>
	class FolderCreationHandler : AddItemHandler
	{
		readonly SourceFileItem _Owner;

		/// <summary>
		/// A default location is passed because this handler never uses the base location for new
		/// folders.
		/// </summary>
		public FolderCreationHandler(ProjectBase project, SourceFileItem owner) : base(project, default(FilePath))
		{
			_Owner = owner;
		}

		public override bool? QueryCanAdd(object command)
		{
			if (command is CommandId id && id == CommandId.NewFolder)
				return true;
			if (command is ResultCode code && code == ResultCode.AddNewItem)
				return false;
			return base.QueryCanAdd(command);
		}

		public override void AddNewItem(CommandContext context, object command)
		{
			if (command is CommandId id && id == CommandId.NewFolder)
			{
				// Every new folder starts with the same name, with no numbering, and is added to
				// both the settings tree and the wrapper tree before the tree is refreshed.
				var folder = new CMakeBuildSubsystemSettings.VirtualProjectItemFolder { Name = SourceFileItem.NewFolderName };
				var node = new VirtualFolder(folder, _Owner._Folder);
				_Owner._Folder.Folder.Subfolders.Add(folder);
				_Owner._Folder.Subfolders.Add(node);
				project.RequestConfigurationFileUpdate();
				project.RefreshTree(false);
				project.FileLoader?.Select(new FilePath(node.FullPath).ToLocation(), true);
				return;
			}
			base.AddNewItem(context, command);
		}
	}
}
