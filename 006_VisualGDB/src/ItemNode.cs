using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel;

/// <summary>
/// A node of a Linux kernel project's code model: the model of a kernel module project, the model
/// of a whole kernel build (vmlinux and its modules) or one module of it. Each node lists the files
/// it owns besides its compiled sources (headers, Makefiles) in ChildItems.
/// </summary>
internal abstract class ItemNode : INamedResource
{
	/// <summary>
	/// The project (or release) file the model belongs to; its folder holds the Makefile.
	/// </summary>
	public string ProjectFilePath;

	/// <summary>
	/// The folder that the build ran in; relative paths of the build log are relative to it.
	/// </summary>
	public string BaseDirectory;

	public readonly List<ChildItemNode> ChildItems = new List<ChildItemNode>();

	public abstract string Title { get; }

	public virtual string UniqueID => "kernel:" + Title;

	public override string ToString() => Title;

	/// <summary>
	/// A model built from a build graph: Model is the node of the graph that the project builds
	/// (the module object or vmlinux) and Graph the whole graph.
	/// </summary>
	public abstract class CodeModelHolder : ItemNode
	{
		public BuildGraph Graph;
		public BuildGraph.BuildNode Model;

		protected CodeModelHolder(BuildGraph.BuildNode model, BuildGraph graph)
		{
			Model = model;
			Graph = graph;
		}

		/// <summary>
		/// The build graph the code model was taken from.
		/// </summary>
		public BuildGraph CodeModel => Graph;

		public override string Title => Model?.Output?.ToString() ?? PathHelper.GetFileName(ProjectFilePath);

		/// <summary>
		/// A deep copy, so that pending renames and deletions can be applied to it without changing
		/// the model that was loaded.
		/// </summary>
		public CodeModelHolder Clone()
		{
			var copy = (CodeModelHolder)MemberwiseClone();
			copy.Graph = Graph?.Clone();
			copy.Model = Model?.Clone();
			copy.ChildItems.Clear();
			copy.ChildItems.AddRange(ChildItems);
			copy.CloneMembers(this);
			return copy;
		}

		/// <summary>
		/// Copies what a derived model holds besides the graph; the copy already has the original's
		/// field values.
		/// </summary>
		protected virtual void CloneMembers(CodeModelHolder original)
		{
		}

		/// <summary>
		/// The path of a file the model lists as the IDE opens it: a relative path is taken from
		/// BaseDirectory, and a path on the build machine goes through the project's directory
		/// mappings. With keepUnmapped a path that maps only to a remote location comes back in
		/// the build's form.
		/// </summary>
		public string ResolvePath(string path, bool keepUnmapped, ProjectBase project)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			string full = path.StartsWith("/") || PathUtils.IsRooted(path) || BaseDirectory == null ? path : PathUtils.Combine(BaseDirectory, path);
			if (project == null)
				return full;
			FilePath mapped = project.GetFilePath(full);
			if (mapped.DisplayPath == null || (keepUnmapped && mapped.Kind == PathKind.Remote))
				return full;
			return mapped.DisplayPath;
		}

		/// <summary>
		/// An include directory given relative to the folder the build ran in, made full. With
		/// externalIsSystem a directory outside that folder counts as a system directory, so that
		/// its diagnostics are not taken for the project's.
		/// </summary>
		public ResolvedInclude ResolveInclude(string path, bool externalIsSystem)
		{
			string full = BaseDirectory == null || PathUtils.IsRooted(path) ? path : PathUtils.Combine(BaseDirectory, path);
			return new ResolvedInclude
			{
				Path = full,
				Origin = path,
				IsSystem = externalIsSystem && BaseDirectory != null && !PathUtils.IsPathInside(full, BaseDirectory),
			};
		}
	}

	/// <summary>
	/// An include directory of the model made full: Origin is the path as the build gave it.
	/// </summary>
	public struct ResolvedInclude
	{
		public string Path;
		public string Origin;
		public bool IsSystem;
	}

	/// <summary>
	/// The code model of an out-of-tree kernel module project.
	/// </summary>
	public class KernelModuleItem : CodeModelHolder
	{
		/// <summary>
		/// The kernel release (or custom kernel project) the module is built against; null when
		/// none is known.
		/// </summary>
		public KernelReleaseNode ReferencedRelease;

		/// <summary>
		/// The folder of the module's sources.
		/// </summary>
		public readonly string SourceDirectory;

		public KernelModuleItem(BuildGraph.BuildNode module, BuildGraph graph, ProjectContext4 context, RemoteFileIndex fileIndex)
			: base(module, graph)
		{
			BaseDirectory = SourceDirectory = context.ProjectDirectory;
			ProjectFilePath = context.ProjectSettings2.SavedFileName;
		}
	}

	/// <summary>
	/// What the kernel's IntelliSense cache and source indexing read from a kernel build's model.
	/// </summary>
	public interface ICodeModelProvider
	{
		List<ModuleNode> Modules { get; }

		KernelRelease KernelRelease { get; }

		/// <summary>
		/// A build node that lists the files outside the graph (headers, Makefiles) as inputs.
		/// </summary>
		BuildGraph.BuildNode ExtraNode { get; }
	}

	/// <summary>
	/// The code model of a kernel build that has modules.
	/// </summary>
	public abstract class ReferenceItem2 : CodeModelHolder, ICodeModelProvider
	{
		public List<ModuleNode> Modules { get; private set; } = new List<ModuleNode>();

		public KernelRelease KernelRelease { get; set; }

		public BuildGraph.BuildNode ExtraNode => new BuildGraph.BuildNode { Output = Model?.Output, Arguments = new string[0], Inputs = ChildItems.Select(f => new BuildGraph.BuildInput(new BuildGraph.BuildCommand(f, f, (IEnumerable<string>)null))).ToList() };

		protected ReferenceItem2(BuildGraph.BuildNode model, BuildGraph graph)
			: base(model, graph)
		{
		}

		protected override void CloneMembers(CodeModelHolder original)
		{
			// The modules point back at their kernel model, so the copy gets modules of its own.
			Modules = ((ReferenceItem2)original).Modules.Select(m => m.CloneFor(this)).ToList();
		}
	}

	/// <summary>
	/// The code model of a whole kernel build: Model is the vmlinux node, and each module of the
	/// build is one of Modules.
	/// </summary>
	public class KernelTreeItem : ReferenceItem2
	{
		public KernelTreeItem(BuildGraph.BuildNode vmlinux, BuildGraph graph, string projectFilePath, string buildDirectory)
			: base(vmlinux, graph)
		{
			ProjectFilePath = projectFilePath;
			BaseDirectory = buildDirectory;
		}
	}

	/// <summary>
	/// One module of a kernel build: Command is its node in the build graph (its output is the
	/// module file, its inputs the module's objects).
	/// </summary>
	public class ModuleNode : ItemNode, BuildRequest3
	{
		public readonly BuildGraph.BuildNode Command;
		public readonly ReferenceItem2 Kernel;

		public ModuleNode(BuildGraph.BuildNode command, ReferenceItem2 kernel)
		{
			Command = command;
			Kernel = kernel;
			ProjectFilePath = kernel?.ProjectFilePath;
			BaseDirectory = kernel?.BaseDirectory;
		}

		public override string Title => Command?.Output?.ToString();

		public override string UniqueID => "kernel-module:" + Title;

		internal ModuleNode CloneFor(ReferenceItem2 kernel)
		{
			var copy = new ModuleNode(Command, kernel);
			copy.ChildItems.AddRange(ChildItems);
			return copy;
		}
	}
}
