/*
 * Builds the Linux kernel project tree's fixed grouping nodes and the node for the kernel release
 * the project references. The references group yields the kernel source's reference node when one
 * exists. The modules group hands its module list to the shared path-grouping helper. The release
 * node opens the release when activated or when its toolbar command runs. If the reference points
 * to an item, that item is resolved and activated. Otherwise the release is installed by version,
 * and any error is shown to the user rather than thrown.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Common base for the fixed group nodes. Each one uses a fresh NodeFactory and passes the
/// underlying source object through to FileItemBase.
/// </summary>
abstract class GroupNode<UnderlyingType> : FileItemBase<UnderlyingType, LinuxKernelProject, Icons.ImageIndex, ProjectItem> where UnderlyingType : class
{
	protected GroupNode(LinuxKernelProject project, string name, Icons.ImageIndex lightIcon, Icons.ImageIndex darkIcon, UnderlyingType underlyingObject) : base(project, name, lightIcon, darkIcon, new NodeFactory(), underlyingObject, false) { }
}

class ReferencesGroupNode : GroupNode<KernelSource>
{
	public ReferencesGroupNode(LinuxKernelProject project, KernelSource source) : base(project, "Referenced Kernel", Icons.ImageIndex.Reference, Icons.ImageIndex.Reference, source)
	{
		this.i = new ProjectPath("vkrnl://references");
	}

	protected override string GetDisplayName(KernelSource source)
	{
		return "References";
	}

	protected override IEnumerable<BuildRequest3> GetChildren(KernelSource source)
	{
		// Yields at most one child, and none when the source has no a or that a has no d.
		if (source.a?.d != null)
			yield return source.a.d;
	}
}

class ModulesGroupNode : GroupNode<ModuleSource>
{
	public ModulesGroupNode(LinuxKernelProject project, ModuleSource source) : base(project, "Modules", Icons.ImageIndex.Folder_Packages_Closed, Icons.ImageIndex.Folder_Packages_Open, source)
	{
		this.i = new ProjectPath("vkrnl://in_tree_modules");
	}

	protected override string GetDisplayName(ModuleSource source)
	{
		return "In-tree Modules";
	}

	protected override IEnumerable<BuildRequest3> GetChildren(ModuleSource source)
	{
		// The GroupModulesByPaths setting picks between a folder hierarchy and a flat list of the
		// module entries. bmw?.a may be null, and the value is passed on as is.
		return this.h(this.u.ModeSettings.GroupModulesByPaths, "", source.a.b.Cast<BuildRequest3>(), bmw?.a, null);
	}
}

class KernelReleaseNode : KernelNodeBase
{
	private readonly LinuxKernelProject _Project;
	private readonly ry2 _ReleaseReference;

	public KernelReleaseNode(LinuxKernelProject project, ry2 releaseReference) : base(project, false)
	{
		l_2 = Icons.ImageIndex.VisualKernel;
		this.i = new ProjectPath("vkrnl://kernel_release_reference");
		// The node label is the reference's text form.
		this.p = releaseReference.ToString() ?? "(unknown kernel)";
		this.y = new KernelReleaseCommandHandler(this);
		_Project = project;
		_ReleaseReference = releaseReference;
	}

	private void ActivateRelease()
	{
		try
		{
			// Three outcomes. An a reference is resolved through the debug log host and activated
			// when it is an m6. A missing d raises an error. Otherwise the version held by d is
			// installed into the project.
			if (_ReleaseReference.a != null)
			{
				object item = DebugLog.q.h_2.r2(_ReleaseReference.a);
				(item as m6)?.a3();
			}
			else if (_ReleaseReference?.d == null)
				throw new Exception("Undefined kernel release");
			else
				_Project.InstallKernelRelease(_ReleaseReference.d.Version);
		}
		catch (Exception e)
		{
			// Every failure, including the undefined-release error above, ends here and is shown
			// to the user instead of leaving the method.
			UserPrompt.l(e);
		}
	}

	public override bool CanExecute(object obj)
	{
		// Always refuses the base CanExecute check; activation goes through Execute and the
		// command handler instead.
		return false;
	}

	public override bool Execute()
	{
		ActivateRelease();
		return true;
	}

	public override BrowseObjectBase CreateBrowseObject()
	{
		return new ItemSet(new KernelReleaseBrowseObject(this), h_2, "Kernel Release");
	}

	public class KernelReleaseBrowseObject
	{
		private readonly VisualGDB.LinuxKernel.KernelRelease _Release;

		public KernelReleaseBrowseObject(KernelReleaseNode item) => _Release = item._ReleaseReference?.d;

		public string Name { get => Version; }
		public string Version { get => _Release?.Version.Version; }
		public string Release { get => _Release?.Version.Release; }
		public string Distro { get => _Release?.Distro; }
		public string Directory { get => _Release?.Directory; }
		public string LocalSourceDirectory { get => _Release?.LocalSourceDirectory; }

		public string BuildSourceDirectory { get => _Release?.BuildSourceDirectory; }
		public string PlatformIdentifier { get => string.Format("0x{0:x}", _Release?.ELFPlatformID); }
	}

	/// <summary>
	/// Reacts only to ToolbarCommand.l. For any other command it returns null from CanExecute,
	/// leaving the decision to other handlers.
	/// </summary>
	private class KernelReleaseCommandHandler : ICommandHandler
	{
		private readonly KernelReleaseNode _Node;

		public KernelReleaseCommandHandler(KernelReleaseNode node)
		{
			this._Node = node;
		}

		public object Command => ToolbarCommand.o;

		public void Execute(EventSender sender, object command)
		{
			if (command is ToolbarCommand argument && argument == ToolbarCommand.l)
				this._Node.ActivateRelease();
		}

		public bool? CanExecute(object command)
		{
			if (command is ToolbarCommand argument && argument == ToolbarCommand.l)
				return true;
			return null;
		}
	}
}
