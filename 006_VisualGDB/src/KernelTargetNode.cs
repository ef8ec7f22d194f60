using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;
using KernelItemDescriptor = SourceNodeBase<KernelProject, Icons.ImageIndex, ProjectItem>.FileNode;
using KernelItemGroup = SourceNodeBase<KernelProject, Icons.ImageIndex, ProjectItem>.FilterCategoryNode;
using MeldeTia.Tools;
using BuildTarget = BuildRequest3;

internal class KernelTargetNode : ProjectTreeBase, INodeMetadata, IFolderActions
{
	public bool IsOpen
	{
		get { return m_IsOpen; }
		set
		{
			ImageIndex = value ? Icons.ImageIndex.Folder_Open : Icons.ImageIndex.Folder_Closed;
			m_IsOpen = value;
		}
	}

	/// <summary>
	/// A root node is based on the project directory; any other node is based on its item's model
	/// path, or Empty when that does not resolve.
	/// </summary>
	public KernelTargetNode(KernelProject project, ProjectItem item, bool isRoot = false) : base(project, true)
	{
		Item = item;
		m_IsRoot = isRoot;
		if (isRoot)
			BaseFilePath = new ItemLocation(project.ProjectDirectory, project.ProjectDirectory, false);
		else
		{
			BaseFilePath = project.GetLocation(item.Model.FullPath);
			if (BaseFilePath.Path == null)
				BaseFilePath = ItemLocation.Empty;
		}
		// The item type is recorded so that Reload can reject a different kind of item at the same
		// path.
		m_ItemType = item.GetType();
		Category = ItemCategory.Target;
		ImageIndex = item.IconIndex;
		Reload(item);
		// Only the root node gets a command handler for build and download commands.
		if (m_IsRoot)
			CommandHandler = new KernelTargetCommandHandler(Project, item);
	}

	private BuildTarget[] CreateChildTargets()
	{
		ProjectItem.KernelItem kernel = Item as ProjectItem.KernelItem;
		if (kernel != null)
			return new BuildTarget[] { new KernelSource(kernel) };
		ProjectItem.ModuleCollection modules = Item as ProjectItem.ModuleCollection;
		// An empty module collection gets no Modules folder.
		if (modules != null && modules.Modules.Count > 0)
			return new BuildTarget[] { new ModuleGroup(modules) };
		return new BuildTarget[0];
	}

	public override bool Reload(object obj)
	{
		ProjectItem item = obj as ProjectItem;
		// Items without a model are rejected before any state changes.
		if (item?.Model == null)
			return false;
		// Item and the name are assigned before the path and type check, so a rejected reload
		// still replaces them.
		Item = item;
		HardMinimize = item.Name;
		if (!m_IsRoot)
		{
			if (!BaseFilePath.Matches(item.Model.FullPath) || item.GetType() != m_ItemType)
				return false;
		}

		PathMatcher matcher = new PathMatcher(item.BaseDirectory, Paths.Comparison);
		// Model sources come first, then extra sources; both resolve their paths relative to the
		// item's base directory.
		KernelItemDescriptor[] descriptors = item.Model.Sources.Select(r => new KernelItemDescriptor(r.File.Source.GetPath(matcher), this))
			.Concat(item.ExtraSources.Select(s => new KernelItemDescriptor(s.GetPath(matcher), this)))
			.ToArray();

		Dictionary<string, KernelItemGroup> groups = new Dictionary<string, KernelItemGroup>();
		// Files whose extension matches no configured category fall into this single fallback
		// category.
		SourceFileCategories.SourceFileCategory fallback = SourceFileCategories.SourceFileCategory.MakeFallbackCategory(12);
		foreach (KernelItemDescriptor descriptor in descriptors)
		{
			SourceFileCategories.SourceFileCategory category = Project.Settings.SourceCategories.FindCategory(PathHelper.GetExtension(descriptor.Path)) ?? fallback;
			KernelItemGroup group;
			// Groups are keyed by filter name, so categories that share a filter name merge into
			// one group.
			if (!groups.TryGetValue(category.FilterName, out group))
				group = groups[category.FilterName] = new KernelItemGroup(category, item);
			descriptor.IconIndex = category.AssignedIconIndex;
			group.Items.Add(descriptor);
		}

		// Type grouping orders groups by SortOrder; with it off, every descriptor is grouped only
		// by path, if at all. Child targets such as kernel or modules always come first.
		if (Project.ModeSettings.GroupSourcesByTypes)
		{
			if (Project.ModeSettings.GroupSourcesByPaths)
			{
				foreach (KernelItemGroup group in groups.Values)
					group.Items = GroupByPaths(Project.ModeSettings.GroupSourcesByPaths, item.BaseDirectory, group.Items, Item, null).ToList();
			}
			SetChildren(CreateChildTargets().Concat(groups.Values.OrderBy(g => g.SortOrder).Cast<BuildTarget>()));
		}
		else
			SetChildren(CreateChildTargets().Concat(GroupByPaths(Project.ModeSettings.GroupSourcesByPaths, item.BaseDirectory, descriptors, Item, null)));
		return true;
	}

	private object GetBrowseObject()
	{
		return new BrowseObject(Project, this);
	}

	public override BrowseObjectBase CreateDescriptor()
	{
		ObjectDescriptor descriptor = new ObjectDescriptor(GetBrowseObject(), DisplayText, "Kernel Target Properties");
		List<SettingItem> settings = new List<SettingItem>();
		// The settings list is always empty.
		descriptor.ChildSettingsObjects = settings.ToArray();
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
		get { return Project.ItemManager.GetSourcePath(Item); }
	}

	public bool IsModule
	{
		// True for kernel items, not module collections, despite the property name.
		get { return Item is ProjectItem.KernelItem; }
	}

	public void ChangePath(string newName)
	{
		string path = Project.ItemManager.Rename(Item, newName);
		// A null path means the rename did not happen; location and name are left unchanged.
		if (path != null)
		{
			BaseFilePath = Project.GetLocation(path);
			HardMinimize = Item?.Name;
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
			get { return _Item.DisplayText; }
		}

		public string FullPath
		{
			get { return _Item.Item?.Model?.FullPath; }
		}

		public bool GroupModulesByPaths
		{
			get { return _Project.ModeSettings.GroupModulesByPaths; }
			set
			{
				// Each setter skips the reload when the value has not changed, since a reload
				// rebuilds the whole project tree.
				if (_Project.ModeSettings.GroupModulesByPaths == value)
					return;
				_Project.ModeSettings.GroupModulesByPaths = value;
				_Project.Reload();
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
				_Project.Reload();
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
				_Project.Reload();
			}
		}

		readonly KernelProject _Project;
		readonly KernelTargetNode _Item;
	}

	private class KernelTargetCommandHandler : ItemCommandHandler<KernelProject, ProjectItem>
	{
		public KernelTargetCommandHandler(KernelProject project, ProjectItem item) : base(project, item, null)
		{
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId2)
			{
				switch ((CommandId2)command)
				{
					case CommandId2.Reset:
						Project.ResetBuild();
						break;
					case CommandId2.Cancel:
						Project.Cancel();
						break;
					case CommandId2.Configure:
						Project.ConfigureKernel();
						break;
					case CommandId2.Rebuild:
						Project.RaiseProjectEvent(KernelProject.ProjectEvent.Rebuild);
						break;
					case CommandId2.Build:
						Project.RaiseProjectEvent(KernelProject.ProjectEvent.Build);
						break;
					case CommandId2.DownloadImage:
						Project.DownloadKernelImage();
						break;
					case CommandId2.DownloadSources:
						Project.DownloadKernelSources();
						break;
				}
			}

			// Handled CommandId2 cases still fall through to this check and then to the base
			// handler.
			if (command is BuildConfig && (BuildConfig)command == BuildConfig.Edit)
			{
				Project.EditBuildConfiguration();
				return;
			}
			base.HandleCommand(context, command);
		}

		public override bool? QueryCommandState(object command)
		{
			if (command is CommandId2)
			{
				switch ((CommandId2)command)
				{
					case CommandId2.Reset:
						return Project.BuildStatus.Mode != BuildMode.Running;
					case CommandId2.Cancel:
						return Project.IsRunning;
					case CommandId2.Configure:
						return Item is ProjectItem.ModuleCollection;
					case CommandId2.Rebuild:
					case CommandId2.Build:
						// Build and rebuild are offered only for module collections of a project
						// that is not configured.
						return Item is ProjectItem.ModuleCollection && !Project.IsConfigured;
					case CommandId2.DownloadImage:
					case CommandId2.DownloadSources:
						// Downloads also require that no download is already active.
						return Item is ProjectItem.ModuleCollection && !Project.IsConfigured && Project.ActiveDownload == null;
				}
			}
			else if (command is BuildConfig && (BuildConfig)command == BuildConfig.Edit)
				return true;

			return base.QueryCommandState(command);
		}
	}

	internal ProjectItem Item;
	private readonly bool m_IsRoot;
	private bool m_IsOpen;
	private Type m_ItemType;
}
