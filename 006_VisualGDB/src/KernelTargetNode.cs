/*
 * Builds the tree node for a kernel build or a module target. MatchesSource looks up the item's
 * build-graph node and collects its input files and the item's child items, each relative to the
 * item's base directory. It sorts them into filter groups by extension, optionally groups them by
 * path, and then replaces the node's children. A References or Modules node goes first when the
 * item has one. The constructor calls MatchesSource, and so does every later refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;
using KernelItemDescriptor = SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FileNode;
using KernelItemGroup = SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FilterCategoryNode;
using MeldeTia.Tools;
using BuildTarget = BuildRequest3;

internal class KernelTargetNode : ProjectTreeBase, INodeMetadata, IFolderActions
{
	/// <summary>
	/// The node shows the kernel error icon while its project's last load failed.
	/// </summary>
	public bool HasError
	{
		get { return m_HasError; }
		set
		{
			Metadata = value ? ProjectImageList.ImageIndex.KernelError : ProjectImageList.ImageIndex.VisualKernel;
			m_HasError = value;
		}
	}

	public KernelTargetNode(KernelProject project, ItemNode item, bool isRoot = false) : base(project, true)
	{
		Item = item;
		m_IsRoot = isRoot;
		// A root node uses the project directory as its path. Other nodes use their model's output
		// path, or FilePath.Invalid when the model has none.
		if (isRoot)
			ItemPath = new FilePath(project.ProjectDirectory, project.ProjectDirectory, false);
		else
		{
			ItemPath = project.GetFilePath(GetModel(item)?.Output?.FullPath);
			if (ItemPath.Path == null)
				ItemPath = FilePath.Invalid;
		}
		// The type is stored before MatchesSource runs, because a non-root node uses it to reject
		// items of another kind.
		m_ItemType = item.GetType();
		Source = ItemCategory.Target;
		Metadata = ProjectImageList.ImageIndex.VisualKernel;
		MatchesSource(item);
		// Only the root node gets the configure, build and download commands.
		if (m_IsRoot)
			Context = new KernelTargetCommandHandler(Project, item);
	}

	private BuildTarget[] CreateChildTargets()
	{
		// A kernel-module item gets a References child. A kernel build gets a Modules child only
		// when it lists at least one module. Any other item gets no extra child.
		ItemNode.KernelModuleItem kernel = Item as ItemNode.KernelModuleItem;
		if (kernel != null)
			return new BuildTarget[] { new ReferenceListNode(kernel) };
		ItemNode.ReferenceItem2 modules = Item as ItemNode.ReferenceItem2;
		if (modules != null && modules.Modules.Count > 0)
			return new BuildTarget[] { new ModuleReferenceNode(modules) };
		return new BuildTarget[0];
	}

	/// <summary>
	/// The build-graph node an item's sources come from: the model of a kernel or module
	/// project, or the command of one module of a kernel build.
	/// </summary>
	static BuildGraph.BuildNode GetModel(ItemNode item)
	{
		// The code-model holder is tried first and the module node second. A null item, or any
		// other item type, gives null.
		return (item as ItemNode.CodeModelHolder)?.Model ?? (item as ItemNode.ModuleNode)?.Command;
	}

	/// <summary>
	/// A file of the model seen from the item's base directory; without one it stays as it is.
	/// </summary>
	static ChildItemNode Locate(ChildItemNode file, DebugContext baseDirectory)
	{
		return baseDirectory.FolderPath == null ? file : file.RelativeTo(baseDirectory);
	}

	/// <summary>
	/// When there is no build-graph node, the method returns false and leaves the node unchanged.
	/// </summary>
	public override bool MatchesSource(object obj)
	{
		ItemNode item = obj as ItemNode;
		BuildGraph.BuildNode model = GetModel(item);
		if (model == null)
			return false;
		// Item and ShortName are set before the path and type check. A non-root node that then
		// rejects the item has still taken its title.
		Item = item;
		ShortName = item.Title;
		if (!m_IsRoot)
		{
			if (!ItemPath.IsSamePath(model.Output?.FullPath) || item.GetType() != m_ItemType)
				return false;
		}

		DebugContext baseDirectory = new DebugContext(item.BaseDirectory, ItemSortOrder.Default);
		// Each input takes its rule's input when there is one and falls back to its own input
		// otherwise; null files are dropped. The item's child items follow, and duplicates between
		// the two lists are kept.
		KernelItemDescriptor[] descriptors = model.Inputs.Select(r => r.Rule?.Input ?? r.Input).Where(f => f != null).Select(f => new KernelItemDescriptor(Locate(f, baseDirectory), item))
			.Concat(item.ChildItems.Select(s => new KernelItemDescriptor(Locate(s, baseDirectory), item)))
			.ToArray();

		Dictionary<string, KernelItemGroup> groups = new Dictionary<string, KernelItemGroup>();
		SourceFileCategories.SourceFileCategory fallback = SourceFileCategories.SourceFileCategory.MakeFallbackCategory(12);
		foreach (KernelItemDescriptor descriptor in descriptors)
		{
			// Files with an unknown extension go to the fallback category.
			SourceFileCategories.SourceFileCategory category = Project.SourceCategories.FindCategory(PathHelper.GetExtension(descriptor.RelativePath)) ?? fallback;
			KernelItemGroup group;
			// Groups are keyed by filter name, so two categories with the same filter name share
			// the group that was made first.
			if (!groups.TryGetValue(category.FilterName, out group))
				group = groups[category.FilterName] = new KernelItemGroup(category, item);
			// The category's icon index also becomes the file's sort order.
			descriptor.Order = category.AssignedIconIndex;
			group.Items.Add(descriptor);
		}

		if (Project.ModeSettings.GroupSourcesByTypes)
		{
			if (Project.ModeSettings.GroupSourcesByPaths)
			{
				foreach (KernelItemGroup group in groups.Values)
					group.Items = BuildItems(Project.ModeSettings.GroupSourcesByPaths, item.BaseDirectory, group.Items, Item, null).ToList();
			}
			// When grouping by type, path folders are built inside each group if that is also on.
			// The groups are sorted by Priority and placed after the References or Modules child.
			// Otherwise all files form one list, grouped by path only if that setting is on.
			UpdateChildren(CreateChildTargets().Concat(groups.Values.OrderBy(g => g.Priority).Cast<BuildTarget>()));
		}
		else
			UpdateChildren(CreateChildTargets().Concat(BuildItems(Project.ModeSettings.GroupSourcesByPaths, item.BaseDirectory, descriptors, Item, null)));
		return true;
	}

	private object GetBrowseObject()
	{
		return new BrowseObject(Project, this);
	}

	public override BrowseObjectBase Validate()
	{
		ItemSet descriptor = new ItemSet(GetBrowseObject(), Label, "Kernel Target Properties");
		List<TypeBinding> settings = new List<TypeBinding>();
		// The property list for this descriptor is always empty.
		descriptor.Entries = settings.ToArray();
		return descriptor;
	}

	public bool CanBrowse(object obj)
	{
		return false;
	}

	public ItemStyle Status
	{
		get { return ItemStyle.Normal; }
	}

	public string SourcePath
	{
		get { return Project.ItemManager.GetModuleName(Item); }
	}

	public bool IsModule
	{
		get { return Item is ItemNode.KernelModuleItem; }
	}

	public void ChangePath(string newName)
	{
		string path = Project.ItemManager.SetModuleName(Item, newName);
		// A null result from SetModuleName leaves both the path and the name unchanged.
		if (path != null)
		{
			ItemPath = Project.GetFilePath(path);
			ShortName = Item?.Title;
		}
	}

	public void OnRenamed(string newName)
	{
	}

	public class BrowseObject
	{
		public BrowseObject(KernelProject project, KernelTargetNode item)
		{
			_Project = project;
			_Item = item;
		}

		public string Name
		{
			get { return _Item.Label; }
		}

		public string FullPath
		{
			get { return GetModel(_Item.Item)?.Output?.FullPath; }
		}

		public bool GroupModulesByPaths
		{
			get { return _Project.ModeSettings.GroupModulesByPaths; }
			set
			{
				// Setting the value it already has does nothing. A real change saves the setting
				// and reconfigures the project, which rebuilds the tree with the new grouping.
				if (_Project.ModeSettings.GroupModulesByPaths == value)
					return;
				_Project.ModeSettings.GroupModulesByPaths = value;
				_Project.ReconfigureSafely();
			}
		}

		public bool GroupSourcesByPaths
		{
			get { return _Project.ModeSettings.GroupSourcesByPaths; }
			set
			{
				if (_Project.ModeSettings.GroupSourcesByPaths == value)
					return;
				_Project.ModeSettings.GroupSourcesByPaths = value;
				_Project.ReconfigureSafely();
			}
		}

		public bool GroupSourcesByTypes
		{
			get { return _Project.ModeSettings.GroupSourcesByTypes; }
			set
			{
				if (_Project.ModeSettings.GroupSourcesByTypes == value)
					return;
				_Project.ModeSettings.GroupSourcesByTypes = value;
				_Project.ReconfigureSafely();
			}
		}

		readonly KernelProject _Project;
		readonly KernelTargetNode _Item;
	}

	private class KernelTargetCommandHandler : ItemCommandHandler<KernelProject, ItemNode>
	{
		public KernelTargetCommandHandler(KernelProject project, ItemNode item) : base(project, item, null)
		{
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId2)
			{
				switch ((CommandId2)command)
				{
					case CommandId2.Reset:
						project.ResetConfiguration();
						// These cases break instead of returning, so after one of them runs the
						// command still goes on to base.HandleCommand.
						break;
					case CommandId2.Cancel:
						project.CancelConfiguration();
						break;
					case CommandId2.Configure:
						project.ConfigureKernel();
						break;
					case CommandId2.Rebuild:
						project.NotifyBuildRequested(KernelProject.KernelInstallMode.InstallKernel);
						break;
					case CommandId2.Build:
						project.NotifyBuildRequested(KernelProject.KernelInstallMode.InstallKernelAndModules);
						break;
					case CommandId2.DownloadImage:
						project.DownloadKernelImage();
						break;
					case CommandId2.DownloadSources:
						project.DownloadKernelTree();
						break;
				}
			}

			if (command is ActionValue && (ActionValue)command == ActionValue.Properties)
			{
				// Properties is handled only here and returns before reaching the base handler.
				project.ConfigureInternal(null, false);
				return;
			}
			base.HandleCommand(context, command);
		}

		public override bool? CanHandleCommand(object command)
		{
			if (command is CommandId2)
			{
				switch ((CommandId2)command)
				{
					case CommandId2.Reset:
						// Reset is enabled whenever no build is running, and Cancel only while the
						// project is configuring. Configure works only on a kernel build. Build
						// and Rebuild also need IsBuildEnabled to be false, and the two downloads
						// further need the project to have no remote file system.
						return project.Status.State != BuildState.Running;
					case CommandId2.Cancel:
						return project.IsConfiguring;
					case CommandId2.Configure:
						return target is ItemNode.ReferenceItem2;
					case CommandId2.Rebuild:
					case CommandId2.Build:
						return target is ItemNode.ReferenceItem2 && !project.IsBuildEnabled;
					case CommandId2.DownloadImage:
					case CommandId2.DownloadSources:
						return target is ItemNode.ReferenceItem2 && !project.IsBuildEnabled && project.RemoteFileSystem == null;
				}
			}
			else if (command is ActionValue && (ActionValue)command == ActionValue.Properties)
				return true;

			return base.CanHandleCommand(command);
		}
	}

	internal ItemNode Item;
	private readonly bool m_IsRoot;
	private bool m_HasError;
	/// <summary>
	/// The type of the first item, used to reject later items of another kind.
	/// </summary>
	private Type m_ItemType;
}
