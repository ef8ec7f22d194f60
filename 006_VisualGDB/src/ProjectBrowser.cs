/*
 * Maps backend model objects to tree nodes and defines the folder nodes and the build-actions
 * node. NodeFactory.CreateNode tries a fixed sequence of type checks and returns the node for the
 * first that matches, or null, passing itself to the folder-like nodes it creates.
 * VirtualFolderNode reports moves, renames and refreshes to cdk.o1 when its folder is an n03 and
 * its target a SourceEntry. BuildActionsNode rebuilds its action list on each mode change, and its
 * CommandHandler enables and runs build commands according to the current mode in q_4.b.
 */
using System.Collections.Generic;
using System.Linq;

using MeldeTia.Tools;
using MeldeTia;
using Microsoft.Win32;
using VisualGDB.Backend;
using VisualGDB.Core.CMakeClient;

class NormalFolderItem : ProjectItemNode4<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>
{
	public NormalFolderItem(ProjectContext b, SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.VirtualNode folder)
		: base(b, b.s4, folder, ProjectHost.ImageIndex.Folder_Normal_Open, ProjectHost.ImageIndex.Folder_Normal_Closed)
	{
	}
}

class NodeFactory
{
	/// <summary>
	/// Checks run in order and the first successful cast wins, so an object that satisfies several
	/// checks gets the node of the earliest one; an object matching none gives null.
	/// </summary>
	public virtual IProjectNode2 CreateNode(ProjectContext impl, BuildRequest3 obj)
	{
		SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode folder = obj as SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode;
		if (folder != null)
			return new SourceFileItem2(impl, folder, this);
		SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FilterCategoryNode leaf = obj as SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FilterCategoryNode;
		if (leaf != null)
			return new FilterFolderNode(impl, leaf, this);
		SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FolderGroupNode link = obj as SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FolderGroupNode;
		if (link != null)
			return new UnitFolderNode(impl, link, this);
		ProjectModel.TargetEntry target = obj as ProjectModel.TargetEntry;
		if (target != null)
			return new CMakeTargetPropertiesItem(impl, target);
		ProjectModel.SourceEntry source = obj as ProjectModel.SourceEntry;
		if (source != null)
			return new b52(impl, source, false);
		ProjectModel.v mod = obj as ProjectModel.v;
		if (mod != null)
			return new ReferencesNode(impl, mod);
		ProjectModel.r sr = obj as ProjectModel.r;
		if (sr != null)
			return new ReferenceNode(impl, sr);
		ProjectModel.q ro = obj as ProjectModel.q;
		if (ro != null)
			return new AdditionalOutputsNode(impl, ro);
		ProjectModel.m output = obj as ProjectModel.m;
		if (output != null)
			return new SourceFileItem(impl, output);
		ak2 group = obj as ak2;
		if (group != null)
			return new ProjectItemsNode(impl, group);
		xw1 cmakeFiles = obj as xw1;
		if (cmakeFiles != null)
			return new CMakeFilesNode(impl, cmakeFiles);
		VirtualFolders.VirtualFolderNode otherFiles = obj as VirtualFolders.VirtualFolderNode;
		if (otherFiles != null)
			return new VirtualFolders(impl, otherFiles);
		SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.VirtualNode normalFolder = obj as SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.VirtualNode;
		if (normalFolder != null)
			return new NormalFolderItem(impl, normalFolder);
		VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry> virtualFolder = obj as VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>;
		if (virtualFolder != null)
			return new VirtualFolderNode(impl, virtualFolder, this);
		ProjectModel.a rdir = obj as ProjectModel.a;
		if (rdir != null)
			return new ResourceDirectoryNode(impl, rdir);
		sk2 driverInfo = obj as sk2;
		if (driverInfo !=null)
			return new LoadingPackageNode(impl, driverInfo);

		return null;
	}
}

class VirtualFolderNode : sk1<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>
{
	public VirtualFolderNode(ProjectContext impl, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry> folder, lx2<ProjectContext> callbacks)
		: base(impl, folder, callbacks, folder.Folder.ClosedImage, folder.Folder.OpenImage)
	{
	}

	/// <summary>
	/// Any item whose FileNode target differs from this folder's target yields a. Example: with
	/// target T, items with targets T and U give a, and items all with T give c. An item that is
	/// not a FileNode reads as null, so it also yields a unless the folder's own target is null.
	/// </summary>
	public override SelectionState ClassifyItems(IEnumerable<ISelectableItem> items)
	{
		ProjectModel.SourceEntry target = d.Target;
		if (items.FirstOrDefault(i => (i as SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode)?.j as ProjectModel.SourceEntry != target) != null)
			return SelectionState.a;
		return SelectionState.c;
	}

	/// <summary>
	/// The new name is reported to cdk.o1.i3 before the base rename, and the base rename runs in
	/// every case.
	/// </summary>
	public override void Rename(string newName)
	{
		ProjectContext context = cdk;
		if (context != null && d.Folder is n03 folder && d.Target is ProjectModel.SourceEntry target)
			context.o1.i3(target, folder, newName);
		base.Rename(newName);
	}

	public override void MoveItems(IEnumerable<ISelectableItem> items, SelectionState state)
	{
		ProjectContext context = cdk;
		// Only SourceFileItem2 items are passed on, as their d.d_2, and the base move is skipped;
		// without an n03 folder and SourceEntry target the base move runs instead.
		if (context != null && d.Folder is n03 folder && d.Target is ProjectModel.SourceEntry target)
		{
			context.o1.i1(target, folder, items.OfType<SourceFileItem2>().Select(f => f.d.d_2).ToArray());
			return;
		}
		base.MoveItems(items, state);
	}

	public override void RefreshFolder(bool askConfirmation)
	{
		// The base refresh runs first, then i3 is called with a null name.
		base.RefreshFolder(askConfirmation);
		ProjectContext context = cdk;
		if (context != null && d.Folder is n03 folder && d.Target is ProjectModel.SourceEntry target)
			context.o1.i3(target, folder, null);
	}
}

class FilterFolderNode : xb2<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>
{
	public FilterFolderNode(ProjectContext b, SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FilterCategoryNode leaf, NodeFactory callbacks)
		: base(b, leaf, callbacks, ProjectHost.ImageIndex.Folder_Filter_Closed, ProjectHost.ImageIndex.Folder_Filter_Open)
	{
	}

	/// <summary>
	/// A handler is created only when leaf.b is set, and the same object is stored in both m_2 and
	/// d_2; otherwise both are cleared.
	/// </summary>
	protected override void RebuildChildren(SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FilterCategoryNode leaf)
	{
		if (leaf.b != null)
		{
			bb<ProjectContext, ProjectModel.SourceEntry> handler = new bb<ProjectContext, ProjectModel.SourceEntry>(cdk, leaf.b, null) { c = r_2 };
			m_2 = handler;
			d_2 = handler;
			return;
		}
		m_2 = null;
		d_2 = null;
	}
}

class UnitFolderNode : a5<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>
{
	public UnitFolderNode(ProjectContext b, SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FolderGroupNode link, NodeFactory callbacks)
		: base(b, link, callbacks, ProjectHost.ImageIndex.Folder_Normal_Closed, ProjectHost.ImageIndex.Folder_Normal_Open)
	{
	}

	protected override void UpdateChildren(SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FolderGroupNode link)
	{
		// c is recomputed on every call. Children then come from a bb handler when link.e is set,
		// else from a wc handler when any entry of link.j is a SourceEntry, else both m_2 and d_2
		// are cleared.
		c = cdk.k1(link.b, link.e, link.l);
		if (link.e != null)
		{
			bb<ProjectContext, ProjectModel.SourceEntry> handler = new bb<ProjectContext, ProjectModel.SourceEntry>(cdk, link.e, link.i);
			m_2 = handler;
			d_2 = handler;
			return;
		}
		if (link.j.FirstOrDefault(i => i is ProjectModel.SourceEntry) != null)
		{
			wc handler = new wc(cdk, c);
			m_2 = handler;
			d_2 = handler;
			return;
		}
		m_2 = null;
		d_2 = null;
	}
}

class BuildActionsNode : u02
{
	public BuildActionsNode(ProjectContext b)
		: base(b, new CommandHandler(b))
	{
	}

	/// <summary>
	/// The list is cleared first, so mode d shows only the configure action, mode b shows the
	/// review action plus the CMake files node when u2 returns one, and any other mode shows
	/// nothing. The cast of cdi to ProjectContext throws if it is another type.
	/// </summary>
	public void OnModeChanged(qj2 mode)
	{
		g1.Clear();
		switch (mode)
		{
			case qj2.d:
				g1.Add(new ConfigureAction(e));
				return;
			case qj2.b:
				g1.Add(new ReviewAction(e));
				ProjectContext context = (ProjectContext)cdi;
				xw1 cmakeFiles = context.u2();
				if (cmakeFiles != null)
					g1.Add(new CMakeFilesNode(context, cmakeFiles));
				return;
		}
	}

	class ConfigureAction : u02.f
	{
		public ConfigureAction(ICommandTarget target)
			: base(target)
		{
		}

		public override rj3 ActionIcon
		{
			get { return rj3.d(1); }
		}

		/// <summary>
		/// Obtains the k2_2 result and disposes it at once; a null result is allowed by using, and
		/// true is returned either way.
		/// </summary>
		public override bool RunConfigureAction()
		{
			using (th.q1.k1?.k2_2(yk3.d, true))
			{
			}
			return true;
		}
	}

	class ReviewAction : u02.d
	{
		public ReviewAction(ICommandTarget target)
			: base(target, null)
		{
		}

		public override rj3 ActionIcon
		{
			get { return rj3.d(2); }
		}
	}

	class CommandHandler : ICommandTarget
	{
		ProjectContext _Context;

		public CommandHandler(ProjectContext context)
		{
			_Context = context;
		}

		public object CommandKey
		{
			get { return CommandId.k1; }
		}

		/// <summary>
		/// f and g share one call, whose first argument is true for f and false for g; unknown
		/// commands do nothing. No mode check is made here.
		/// </summary>
		public void ExecuteCommand(CommandContext host, object _command)
		{
			if (_command is CommandId)
			{
				CommandId command = (CommandId)_command;
				switch (command)
				{
					case CommandId.r:
						_Context.r2();
						return;
					case CommandId.h2:
						_Context.e4(ProjectContext.asv.a, 0);
						return;
					case CommandId.l:
						_Context.e4(ProjectContext.asv.d, 0);
						return;
					case CommandId.q2:
						th.q1.k1?.k2_2(yk3.d, true)?.Dispose();
						return;
					case CommandId.f:
					case CommandId.g:
						_Context.c4(command == CommandId.f, null);
						return;
				}
			}
		}

		/// <summary>
		/// r is enabled only in mode d, l only in mode b, h2, f and g in any mode except d, and q2
		/// always; other commands and non-CommandId objects give null.
		/// </summary>
		public bool? QueryCommandStatus(object _command)
		{
			if (_command is CommandId)
			{
				CommandId command = (CommandId)_command;
				switch (command)
				{
					case CommandId.r:
						return _Context.q_4.b == qj2.d;
					case CommandId.q2:
						return true;
					case CommandId.l:
						return _Context.q_4.b == qj2.b;
					case CommandId.h2:
					case CommandId.f:
					case CommandId.g:
						return _Context.q_4.b != qj2.d;
				}
			}
			return null;
		}
	}
}
