/*
 * Builds the tree node for one kernel target or in-memory item and keeps it current. Refresh
 * rebuilds the children whenever the item changes. Files are collected from the item's sources and
 * its extra file list, each made relative to the item's makefile location. They are bucketed by
 * source-file category, then arranged by type group, by path, or both, according to the project's
 * mode settings. Reference and module nodes always come first. Only in-memory items get the
 * toolbar command handler, which starts reload, stop, configuration and download operations on the
 * project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;
using MeldeTia.Tools;

class KernelTargetNode : KernelNodeBase, IBrowsable, IProjectNodeExtension
{
	private ProjectItem _Item;
	private readonly bool _InMemoryFile;
	private readonly Type _ItemType;
	private bool _IsExpanded;

	public bool IsExpanded
	{
		get => _IsExpanded;
		set
		{
			// The folder icon follows the expanded state.
			base.l_2 = value ? Icons.ImageIndex.Folder_Open : Icons.ImageIndex.Folder_Closed;
			_IsExpanded = value;
		}
	}

	public KernelTargetNode(LinuxKernelProject project, ProjectItem underlyingObject, bool inMemoryFile = false) : base(project, true)
	{
		_Item = underlyingObject;
		_InMemoryFile = inMemoryFile;

		// In-memory items share the project's own h3 path. Other items map their full path,
		// falling back to ProjectPath.l when the mapping gives no d.
		if (inMemoryFile)
			i = new ProjectPath(project.h3, project.h3, false);
		else
		{
			i = project.n(underlyingObject.b.FullPath);
			if (i.d == null)
				i = ProjectPath.l;
		}

		// The type is captured before the first Refresh, which compares later items against it.
		_ItemType = underlyingObject.GetType();
		u_2 = mq2.d;
		base.l_2 = underlyingObject.k;

		Refresh(underlyingObject);

		// Only in-memory nodes get the command handler; other nodes keep whatever handler the base
		// set up.
		if (_InMemoryFile)
			y = new TargetCommandHandler(u, underlyingObject);
	}

	BuildRequest3[] CreateReferenceNodes()
	{
		// A j item gives one KernelSource child. A g item gives one ModuleSource child, but only
		// when it lists at least one module. Anything else gives none.
		if (_Item is ProjectItem.j reference)
			return new BuildRequest3[] { new KernelSource(reference) };

		if (_Item is ProjectItem.g modules && modules.b.Count > 0)
			return new BuildRequest3[] { new ModuleSource(modules) };

		return new BuildRequest3[0];
	}

	public override bool Refresh(object obj)
	{
		// Rejects objects that are not ProjectItem and items without b, leaving the current
		// children as they were.
		if (!(obj is ProjectItem item) || item.b == null)
			return false;

		_Item = item;
		// The stored item and label are updated before the path and type check below, so they
		// change even when that check fails.
		p = item.e;

		if (!_InMemoryFile)
		{
			// For file-backed nodes, an item at a different path or of another item type is
			// refused, and the children are not rebuilt.
			if (!i.n(item.b.FullPath) || item.GetType() != _ItemType)
				return false;
		}

		var location = new MakefileLocation(item.a, qv.d);

		// Source entries come first and extra files second, each made relative to the makefile
		// location built just above.
		var files = item.b.a.Select(source => new ListItemBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>.k(source.b.a.n(location), this))
			.Concat(item.h.Select(file => new ListItemBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>.k(file.n(location), this)))
			.ToArray();

		var groups = new Dictionary<string, ListItemBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>.h1>();

		// Files with no recognized category by name share this single fallback category, created
		// with 12.
		var fallbackCategory = SourceFileCategory.MakeFallbackCategory(12);

		foreach (var file in files)
		{
			var category = u.h2.d.b(PathUtils.GetFileName(file.a)) ?? fallbackCategory;

			// Groups are keyed by FilterName, and the first file of a category creates its group.
			// For example, two .c files and one .h file give two groups if those extensions map to
			// different categories.
			if (!groups.TryGetValue(category.FilterName, out var group))
				group = groups[category.FilterName] = new ListItemBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>.h1(category, item);

			file.e = category.AssignedIconIndex;
			group.a.Add(file);
		}

		if (u.ModeSettings.GroupSourcesByTypes)
		{
			// With both settings on, each type group's files are regrouped by path inside that
			// group.
			if (u.ModeSettings.GroupSourcesByPaths)
			{
				foreach (var group in groups.Values)
				{
					group.a = h(u.ModeSettings.GroupSourcesByPaths, item.a, group.a, _Item, null).ToList();
				}
			}

			// Type groups are ordered by their d value after the reference nodes. Without type
			// grouping, the else branch path-groups or flattens all files directly.
			l1(CreateReferenceNodes().Concat(groups.Values.OrderBy(g => g.d).Cast<BuildRequest3>()));
		}
		else
			l1(CreateReferenceNodes().Concat(h(u.ModeSettings.GroupSourcesByPaths, item.a, files, _Item, null)));

		return true;
	}

	object CreateBrowseObject()
	{
		return new BrowseObject(this.u, this);
	}

	public override BrowseObjectBase GetProperties()
	{
		var properties = new ItemSet(CreateBrowseObject(), base.h_2, "Kernel Target Properties");

		var list = new List<ProjectItem2>();

		// The property list stays empty, so only the browse object's own properties are shown.
		properties.c = list.ToArray();
		return properties;
	}

	public bool CanAcceptDrop(object obj) => false;

	public ItemEditPolicy NodeKind => ItemEditPolicy.a;

	public string DisplayName => u.q1.i(_Item);

	public bool IsTarget => _Item is ProjectItem.j;

	public void SetSelected(bool permanently)
	{
		throw new NotSupportedException();
	}

	public void Rename(string newName)
	{
		// A null result means the rename did not happen, and the node keeps its path and label.
		var result = u.q1.x(_Item, newName);

		if (result != null)
		{
			this.i = u.n(result);
			p = _Item?.e;
		}
	}

	public void SetDescription(string description)
	{
	}

	public class BrowseObject
	{
		private readonly LinuxKernelProject _Project;
		private readonly KernelTargetNode _Item;

		public BrowseObject(LinuxKernelProject project, KernelTargetNode item)
		{
			_Project = project;
			_Item = item;
		}

		public string Name => ((ListItemBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>)_Item).h_2;
		public string FullPath => _Item._Item?.b?.FullPath;

		/// <summary>
		/// Each setter is skipped when the value is unchanged; otherwise it stores the value and
		/// reloads the whole project.
		/// </summary>
		public bool GroupModulesByPaths { get => _Project.ModeSettings.GroupModulesByPaths; set { if (_Project.ModeSettings.GroupModulesByPaths == value) return; _Project.ModeSettings.GroupModulesByPaths = value; _Project.Reload(); } }
		public bool GroupSourcesByPaths { get => _Project.ModeSettings.GroupSourcesByPaths; set { if (_Project.ModeSettings.GroupSourcesByPaths == value) return; _Project.ModeSettings.GroupSourcesByPaths = value; _Project.Reload(); } }
		public bool GroupSourcesByTypes { get => _Project.ModeSettings.GroupSourcesByTypes; set { if (_Project.ModeSettings.GroupSourcesByTypes == value) return; _Project.ModeSettings.GroupSourcesByTypes = value; _Project.Reload(); } }
	}

	private class TargetCommandHandler : ItemCommandHandler<LinuxKernelProject, ProjectItem>
	{
		public TargetCommandHandler(LinuxKernelProject project, ProjectItem item) : base(project, item, null)
		{
		}

		/// <summary>
		/// A matched toolbar case does not return, so the command still reaches the x03 check and
		/// base handling afterwards.
		/// </summary>
		public override void HandleCommand(CommandContext sender, object command)
		{
			switch (command)
			{
				case ToolbarCommand argument when argument == ToolbarCommand.m: project.ReloadConfiguration(); break;
				case ToolbarCommand argument when argument == ToolbarCommand.b: project.Stop(); break;
				case ToolbarCommand argument when argument == ToolbarCommand.k: project.ConfigureKernel(); break;
				case ToolbarCommand argument when argument == ToolbarCommand.h: project.NotifyChanged(LinuxKernelProject.aet.b); break;
				case ToolbarCommand argument when argument == ToolbarCommand.g: project.NotifyChanged(LinuxKernelProject.aet.c); break;
				case ToolbarCommand argument when argument == ToolbarCommand.c: project.DownloadKernelImage(); break;
				case ToolbarCommand argument when argument == ToolbarCommand.f: project.DownloadKernelTree(); break;
			}

			// x03.e is answered by project.c() and stops before the base handler.
			if (command is x03 extraCommand && extraCommand == x03.e)
			{
				project.c();
				return;
			}

			base.HandleCommand(sender, command);
		}

		public override bool? CanHandleCommand(object command)
		{
			switch (command)
			{
				// Reload is refused only in KernelMode.d, and stop is allowed only while the
				// project runs.
				case ToolbarCommand argument when argument == ToolbarCommand.m:
					return !(project.r2_2.a == KernelMode.d);
				case ToolbarCommand argument when argument == ToolbarCommand.b:
					return project.IsRunning;
				// Configure needs a g item. The two change notifications also need remote build to
				// be off.
				case ToolbarCommand argument when argument == ToolbarCommand.k:
					return target is ProjectItem.g;
				case ToolbarCommand argument1 when argument1 == ToolbarCommand.h:
				case ToolbarCommand argument2 when argument2 == ToolbarCommand.g:
					return target is ProjectItem.g && !project.IsRemoteBuildEnabled;
				// Both downloads add the further condition that the project's t_2 is null.
				case ToolbarCommand argument3 when argument3 == ToolbarCommand.c:
				case ToolbarCommand argument4 when argument4 == ToolbarCommand.f:
					return target is ProjectItem.g && !project.IsRemoteBuildEnabled && project.t_2 == null;
			}

			if (command is x03 extraCommand && extraCommand == x03.e)
				return true;

			return base.CanExecute(command);
		}
	}
}
