/*
 * Turns a CMake code model, from either the server API or the file API, into a tree of projects
 * and build targets, then cleans up and links that tree. Each ProjectModel constructor builds a
 * ProjectNode2 for each project. Each node builds its BuildTarget objects, and each target builds
 * its TargetSources. After that, ApplyTranslationSettings walks AllTargets to hide targets that
 * share a title, to resolve link-library fragments to other targets or external libraries, to
 * attach object-library references and, optionally, to sort. For server-API input, each target's
 * backtraces are rebuilt into a file-API style graph, so ExpandBacktrace serves both inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Core.CMakeClient;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using MeldeTia.Tools;

internal partial class ProjectModel : BuildRequest3
{
	/// <summary>
	/// A fixed identifier for the root. The other node types build theirs from prefixes such as
	/// "prj:", "target:" and "ref:".
	/// </summary>
	public string UniqueID
	{
		get
		{
			return "root";
		}
	}
	private ProjectNode2[] projects;
	public ProjectNode2[] Projects
	{
		get
		{
			return this.projects;
		}
		private set
		{
			this.projects = value;
		}
	}

	public IEnumerable<BuildTarget> AllTargets
	{
		get
		{
			// This is evaluated lazily on each enumeration, so it follows whatever array Projects
			// holds at that moment, including after ApplyTranslationSettings has filtered it.
			return this.Projects.SelectMany((ProjectNode2 a) => a.Targets);
		}
	}

	/// <summary>
	/// Records which CMake interface produced the model; each constructor sets it.
	/// </summary>
	public readonly VisualGDB.VisualGDBSettings.CMakeAPIType ApiType;

	/// <summary>
	/// Only the file-API constructor sets this, copying it from the model; with the server API it
	/// stays null.
	/// </summary>
	public readonly Exception LoadError;


	public ProjectModel(CMakeServerClient.Message.Reply.CodeModel model, RedundantTargetOptions translationSettings)
	{
		// Projects from every configuration are flattened into one array, so a project listed
		// under two configurations becomes two nodes.
		Projects = model.configurations.EnsureNotNull().SelectMany((CMakeServerClient.Message.Reply.CodeModel.Configuration a) => a.projects.EnsureNotNull()).Select(new Func<CMakeServerClient.Message.Reply.CodeModel.Project, ProjectNode2>(CreateProjectNode))
			.ToArray();
		// This must run after Projects is assigned, because it reads targets through AllTargets.
		ApplyTranslationSettings(translationSettings);
		this.ApiType = VisualGDB.VisualGDBSettings.CMakeAPIType.ServerAPI;
	}
	public ProjectModel(VisualGDB.Core.CMakeClient.CMakeFileAPIModel.CodeModel model, RedundantTargetOptions translationSettings)
	{
		// Each node gets the whole model and its configuration so that it can resolve the
		// directory and target indexes the file API uses.
		Projects = model.configurations.EnsureNotNull().SelectMany((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.CodeModel.Configuration cfg) => cfg.projects.EnsureNotNull().Select((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.CodeModel.Project prj) => new ProjectNode2(this, model, prj, cfg)))
			.ToArray();
		ApplyTranslationSettings(translationSettings);

		ApiType = VisualGDB.VisualGDBSettings.CMakeAPIType.FileAPI;
		LoadError = model.LoadError;
	}

	/// <summary>
	/// Runs in up to three passes: optionally hiding targets with the same Title, building link and
	/// object-library references for every target, and optionally sorting projects and targets by
	/// name.
	/// </summary>
	private void ApplyTranslationSettings(RedundantTargetOptions settings)
	{
		CMakeBuildSubsystemSettings.RedundantTargetHideMode mode = settings.HideMode;
		Dictionary<string, BuildTarget> targetsByPath = new Dictionary<string, BuildTarget>();
		if (mode != CMakeBuildSubsystemSettings.RedundantTargetHideMode.DoNotHide)
		{
			// Targets are grouped by Title, which is the first artifact path or else build
			// directory plus name, so a group of two or more means the same output appears in more
			// than one project.
			foreach (IGrouping<string, BuildTarget> item in from a in AllTargets
				group a by a.Title into g
				where g.Count() > 1
				select g)
			{
				// Orders the group by the length of the owning project's source directory,
				// outermost first; for example "/src" (4) comes before "/src/lib" (8), and a
				// missing project counts as 0.
				BuildTarget[] array = item.OrderBy((BuildTarget a) => a.Project?.SourceDirectory?.Length ?? 0).ToArray();
				if (mode == CMakeBuildSubsystemSettings.RedundantTargetHideMode.HideInnerProjectTargets)
				{
					// HideInnerProjectTargets keeps only the first entry, the outermost project,
					// and hides the rest. The other mode hides all but the last entry, the
					// innermost project. Either way a group of three loses two.
					foreach (BuildTarget hidden in array.Skip(1))
					{
						hidden.IsHidden = true;
					}
				}
				else
				{
					foreach (BuildTarget hidden in array.Take(array.Length - 1))
					{
						hidden.IsHidden = true;
					}
				}
			}
			foreach (ProjectNode2 project in this.Projects)
			{
				// Hidden targets are dropped from their projects, and then any project left with
				// no targets is dropped.
				project.Targets = project.Targets.Where((BuildTarget a) => !a.IsHidden).ToArray();
			}
			this.Projects = this.Projects.Where((ProjectNode2 a) => a.Targets.Length != 0).ToArray();
		}

		// Maps each artifact path of an OBJECT_LIBRARY target to that target, so that sources
		// which are really its object files can later be traced back to it.
		Dictionary<string, BuildTarget> objectLibrariesByOutput = new Dictionary<string, BuildTarget>();
		foreach (BuildTarget target in AllTargets)
		{
			if (target.Title != null)
			{
				// Backslashes become slashes before normalizing, so link fragments built the same
				// way can match. A later target with the same key replaces an earlier one, which
				// can happen when nothing was hidden.
				targetsByPath[PathHelper.NormalizeUnixPath(target.Title.Replace('\\', '/'))] = target;
			}
			if (target.Info.type == "OBJECT_LIBRARY" && target.Outputs?.Outputs != null)
			{
				foreach (OutputArtifact output in target.Outputs.Outputs)
				{
					objectLibrariesByOutput[output.Path.FullPath] = target;
				}
			}
		}

		// This set is cleared for each target and shared by the link pass and the object-library
		// pass, so a dependency gets at most one reference link per target.
		HashSet<BuildTarget> visited = new HashSet<BuildTarget>();
		foreach (BuildTarget target in AllTargets)
		{
			target.References = new ReferenceList2(target);
			// Only fragments whose role is "libraries" are considered. Flags and other roles in
			// the link command are ignored.
			IEnumerable<string> libraries = target.Info.link.commandFragments?.Where((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CommandFragment a) => a.role == "libraries")
				.Select((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CommandFragment a) => a.fragment);
			visited.Clear();
			foreach (string library in libraries.EnsureNotNull())
			{
				// Each piece that SplitCommandLine returns for the fragment is looked up
				// separately, after its backslashes are turned into slashes.
				foreach (string fragment in SizeFormatter.SplitCommandLine(library).Select((string a) => a.Replace('\\', '/')))
				{
					// A relative piece is taken from the target's build directory. For example,
					// build directory "/b/app" and piece "../lib/libfoo.a" give
					// "/b/app/../lib/libfoo.a" before normalizing.
					string fullPath = PathHelper.IsRelative(fragment) ? PathHelper.NormalizeUnixPath(target.BuildDirectory + "/" + fragment) : PathHelper.NormalizeUnixPath(fragment);
					string key = fullPath;
					BuildTarget dependency = targetsByPath.GetOrDefault(key);
					if (dependency == null)
					{
						// When there is no exact match, extensions are stripped from the last path
						// segment one at a time. For example, "/b/lib/libfoo.so.1" tries
						// "/b/lib/libfoo.so" and then "/b/lib/libfoo". Dots in directory names
						// stop the loop, because a dot must lie after the last slash.
						int lastSlash = key.LastIndexOf('/');
						if (lastSlash != -1)
						{
							int lastDot;
							do
							{
								lastDot = key.LastIndexOf('.');
								if (lastDot <= lastSlash)
								{
									break;
								}
								key = key.Substring(0, lastDot);
								dependency = targetsByPath.GetOrDefault(key);
							}
							while (dependency == null);
						}
						// This branch runs only when the exact lookup failed. A match found by
						// stripping records the unstripped path on the matched target. No match
						// records the path as an external library of the current target. Exact
						// matches record neither.
						if (dependency != null)
						{
							if (dependency.TargetDependencies == null)
							{
								dependency.TargetDependencies = new HashSet<string>();
							}
							dependency.TargetDependencies.Add(fullPath);
						}
						else
						{
							if (target.ExternalLibraries == null)
							{
								target.ExternalLibraries = new HashSet<string>();
							}
							target.ExternalLibraries.Add(fullPath);
						}
					}
					// Key holds the string that actually matched, either the full path or its
					// stripped form. FragmentText keeps the piece as written.
					if (dependency != null && !visited.Contains(dependency))
					{
						visited.Add(dependency);
						target.References.links.Add(new TargetReference
						{
							To = dependency,
							Key = key,
							From = target,
							FragmentText = fragment
						});
					}
				}
			}
			// The object-library pass is skipped when the model has no object libraries or this
			// target has no sources.
			if (objectLibrariesByOutput.Count <= 0 || target.Sources.Sources.IsNullOrEmpty())
			{
				continue;
			}
			foreach (TargetSources.SourceFile source in target.Sources.Sources)
			{
				// A source matches only when its full path equals an object-library artifact path
				// exactly. The source then points at that library, and the library gets a single
				// reference link flagged as an object-library link.
				if (source != null && objectLibrariesByOutput.TryGetValue(source.Path.FullPath, out BuildTarget objectLibrary))
				{
					source.ObjectLibraryTarget = objectLibrary;
					if (!visited.Contains(objectLibrary))
					{
						visited.Add(objectLibrary);
						target.References.links.Add(new TargetReference
						{
							To = objectLibrary,
							IsObjectLibraryLink = true
						});
					}
				}
			}
		}
		// When settings.IsHidden is set, projects are sorted by Name and each project's targets by
		// Info.name, with a null name sorting as an empty string.
		if (settings.IsHidden)
		{
			this.Projects = this.Projects.OrderBy((ProjectNode2 a) => a.Name ?? "").ToArray();
			foreach (ProjectNode2 project in this.Projects)
			{
				if (project.Targets != null)
				{
					project.Targets = project.Targets.OrderBy((BuildTarget a) => a.Info.name ?? "").ToArray();
				}
			}
		}
	}

	/// <summary>
	/// Used as a method group so that the server-API constructor can project each project into a
	/// node.
	/// </summary>
	private ProjectNode2 CreateProjectNode(CMakeServerClient.Message.Reply.CodeModel.Project project)
	{
		return new ProjectNode2(this, project);
	}
}

internal partial class ProjectModel
{
	/// <summary>
	/// One outgoing edge from a target to a library target it links, or to an object library whose
	/// outputs it compiles in.
	/// </summary>
	public class TargetReference : BuildRequest3
	{
		public BuildTarget From;
		public BuildTarget To;
		public string Key;
		public string FragmentText;
		public bool IsObjectLibraryLink;
		public string TargetName
		{
			get
			{
				// Null when the reference has no destination.
				return this.To?.Info.name;
			}
		}
		public string UniqueID
		{
			get
			{
				return "ref:" + this.Key;
			}
		}

		public override string ToString()
		{
			return this.From?.Info?.id + " => " + this.To?.Info?.id;
		}
	}

	/// <summary>
	/// Holds a target's outgoing links. ApplyTranslationSettings replaces it with a fresh instance
	/// for every target on each run, and its identifier is the same for every instance.
	/// </summary>
	public class ReferenceList2 : BuildRequest3
	{
		public readonly BuildTarget target;

		public List<TargetReference> links = new List<TargetReference>();

		public ReferenceList2(BuildTarget target)
		{
			this.target = target;
		}
		public string UniqueID
		{
			get
			{
				return "<reflist>";
			}
		}
	}

	public class OutputArtifact : BuildRequest3
	{
		public readonly ChildItemNode Path;

		public readonly bool IsInternal;
		public OutputArtifact(ChildItemNode path, string fullName)
		{
			this.Path = path;
			// An artifact is internal when its file name equals that of the target's full name or
			// on-disk name. For example, with "app.elf", "bin/app.elf" is internal and
			// "bin/app.map" is not.
			this.IsInternal = path.FileName == PathHelper.GetFileName(fullName);
		}
		public string UniqueID
		{
			get
			{
				return this.Path.FullPath;
			}
		}
	}

	/// <summary>
	/// Groups a target's artifacts, source files and the source and compile groups they belong to.
	/// Each CMake interface has its own constructor, and the two lay out Sources differently.
	/// </summary>
	public struct TargetSources
	{
		public class SourceFile
		{
			public ChildItemNode Path;

			public SourceGroupNode Group;

			public CompileGroupNode Compile;

			public readonly bool IsGenerated;

			public bool? Enabled;

			public BuildTarget ObjectLibraryTarget;

			public object Tag;

			public int Index;
			/// <summary>
			/// With register set, the file adds itself to the Files list of its group and compile
			/// group, so both sides stay linked. A null group is skipped.
			/// </summary>
			public SourceFile(ChildItemNode path, SourceGroupNode group, CompileGroupNode compile, bool isGenerated, bool register)
			{
				this.Path = path;
				this.Group = group;
				this.Compile = compile;
				this.IsGenerated = isGenerated;
				if (register)
				{
					this.Group?.Files.Add(this);
					this.Compile?.Files.Add(this);
				}
			}

			public override string ToString()
			{
				// A file whose Path was cleared prints as "(deleted)".
				return this.Path?.ToString() ?? "(deleted)";
			}
		}

		public class SourceGroupNode
		{
			public readonly VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.SourceGroup Definition;

			public List<SourceFile> Files = new List<SourceFile>();

			public SourceGroupNode(VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.SourceGroup definition)
			{
				this.Definition = definition;
			}
		}

		public class CompileGroupNode
		{
			public readonly VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroupBase Definition;

			public List<SourceFile> Files = new List<SourceFile>();

			public CompileGroupNode(VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroupBase definition)
			{
				if (definition == null)
				{
					throw new ArgumentNullException("rawCompileGroup");
				}
				this.Definition = definition;
			}
		}

		public readonly OutputArtifact[] Artifacts;

		public SourceFile[] Sources;

		public SourceGroupNode[] SourceGroups;

		public CompileGroupNode[] CompileGroups;

		/// <summary>
		/// Server-API form. Artifacts and sources resolve against the target's source directory,
		/// and duplicate artifacts are removed first. A null artifact list leaves Artifacts null,
		/// so the target gets no output list.
		/// </summary>
		public TargetSources(CMakeServerClient.Message.Reply.CodeModel.Target target)
		{
			DebugContext artifactResolver = new DebugContext(target.sourceDirectory, ItemSortOrder.d);
			this.Artifacts = target.artifacts?.Distinct().ArraySelect((string a) => new OutputArtifact(artifactResolver.GetChild(a), target.fullName));
			List<SourceFile> list = new List<SourceFile>();
			List<CompileGroupNode> list2 = new List<CompileGroupNode>();
			DebugContext sourceResolver = new DebugContext(target.sourceDirectory, ItemSortOrder.d);
			foreach (CMakeServerClient.Message.Reply.CodeModel.FileGroup item2 in target.fileGroups.EnsureNotNull())
			{
				// Each file group that has sources becomes a compile group built from its
				// language, include paths and defines. Its compile flags go into one command
				// fragment, or an empty one when the flags are null.
				if (!item2.sources.IsNullOrEmpty())
				{
					CompileGroupNode compileGroup = new CompileGroupNode(new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroupBase
					{
						language = item2.language,
						includes = item2.includePath?.ArraySelect((CMakeServerClient.Message.Reply.CodeModel.IncludePathEntry a) => new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroupBase.Include
						{
							isSystem = a.isSystem,
							path = a.path
						}),
						defines = item2.defines?.ArraySelect((string a) => new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroupBase.Define
						{
							define = a
						}),
						compileCommandFragments = new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CommandFragment[1]
						{
							new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CommandFragment
							{
								fragment = item2.compileFlags ?? ""
							}
						}
					});
					list2.Add(compileGroup);
					string[] sources = item2.sources;
					foreach (string text in sources)
					{
						if (!text.IsNullOrEmpty())
						{
							list.Add(new SourceFile(sourceResolver.GetChild(text), null, compileGroup, isGenerated: false, register: true));
						}
					}
				}
			}
			this.CompileGroups = list2.ToArray();
			// The server API has no source groups. Sources is compact here: empty source names are
			// skipped rather than left as null slots.
			this.SourceGroups = null;
			this.Sources = list.ToArray();
		}

		/// <summary>
		/// File-API form. Artifacts resolve against the build root and sources against the source
		/// root, and each source path is then made relative to the target's own source directory.
		/// </summary>
		public TargetSources(VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Target target, VisualGDB.Core.CMakeClient.CMakeFileAPIModel.CodeModel.CodeModelPaths paths, string targetSourceDirectory)
		{
			DebugContext artifactResolver = new DebugContext(paths.build, ItemSortOrder.d);
			this.Artifacts = target.artifacts?.Distinct().ArraySelect((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.Artifact a) => new OutputArtifact(artifactResolver.GetChild(a.path), target.nameOnDisk));
			this.SourceGroups = target.sourceGroups.EnsureNotNull().ArraySelect((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.SourceGroup a) => new SourceGroupNode(a));
			this.CompileGroups = target.compileGroups.EnsureNotNull().ArraySelect((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroup a) => new CompileGroupNode(a));
			// Sources stays parallel to target.sources, so index i in CMake's reply is index i
			// here. Entries with an empty path remain null.
			this.Sources = new SourceFile[target.sources?.Length ?? 0];
			DebugContext sourceResolver = new DebugContext(paths.source, ItemSortOrder.d);
			DebugContext targetResolver = new DebugContext(targetSourceDirectory, ItemSortOrder.d);
			if (target.sources != null)
			{
				for (int i = 0; i < target.sources.Length; i++)
				{
					if (!target.sources[i].path.IsNullOrEmpty())
					{
						ChildItemNode node = sourceResolver.GetChild(target.sources[i].path);
						VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.Source source = target.sources[i];
						// A missing compile-group index is passed as -1, an index no array holds,
						// so such a source gets no compile group.
						this.Sources[i] = new SourceFile(node.RelativeTo(targetResolver), this.SourceGroups.TryGet(source.sourceGroupIndex), this.CompileGroups.TryGet(source.compileGroupIndex ?? (-1)), source.isGenerated, true);
					}
				}
			}
		}
	}

	public class OutputList : BuildRequest3
	{
		public BuildTarget Target;

		public OutputArtifact[] Outputs;

		public string UniqueID
		{
			get
			{
				return "<outputlist>";
			}
		}

		public bool HasExternalOutput
		{
			get
			{
				// True when any artifact is not internal; a null Outputs array gives false.
				return this.Outputs?.FirstOrDefault((OutputArtifact a) => !a.IsInternal) != null;
			}
		}
	}

	public struct BacktraceEntry2
	{
		public SourceKind Kind;

		public string NormalizedPath;

		public string Label;

		public string[] Tags;

		/// <summary>
		/// Backslashes become slashes. Label and Tags start as null because a struct constructor
		/// must assign every field.
		/// </summary>
		public BacktraceEntry2(SourceKind kind, string path)
		{
			this.Kind = kind;
			this.NormalizedPath = path?.Replace('\\', '/');
			this.Label = null;
			this.Tags = null;
		}
	}

	public class BacktraceGroup
	{
		public List<BacktraceEntry2> Entries = new List<BacktraceEntry2>();
	}

	public partial class BuildTarget : IProjectItem, BuildRequest3, INamedResource, IItemExpandable, ILinkable, IOrderedEntity
	{
		public readonly TargetBase Info;

		public readonly string SourceDirectory;

		public readonly string BuildDirectory;

		/// <summary>
		/// Filled by ApplyTranslationSettings with the full paths through which other targets
		/// linked this target, where the match needed extension stripping.
		/// </summary>
		public HashSet<string> TargetDependencies;

		/// <summary>
		/// Library paths in this target's link line that matched no target in the model.
		/// </summary>
		public HashSet<string> ExternalLibraries;

		private ChildItemNode[] artifactPaths;

		private ResourceDirectory[] resourceDirectories;

		public string OutputOverride;

		private ChildItemNode location;

		internal ReferenceList2 References;

		internal readonly OutputList Outputs;

		internal readonly ProjectNode2 Project;

		/// <summary>
		/// Set by ApplyTranslationSettings for duplicate-title targets that it removes from their
		/// projects.
		/// </summary>
		internal bool IsHidden;

		internal CMakeStatement.CMakeCommandInfo Session;

		public readonly BacktraceStatement[] Statements;

		public readonly Dravidor.PropertyEngine.TargetBacktraceEntry[] Backtrace;

		public TargetSources Sources;

		private DebugOnlyTarget debugTarget;

		public TargetHost Host;

		public BacktraceGroup BacktraceData;

		/// <summary>The virtual folder of the project tree that lists the target; null when none claims it.</summary>
		internal SourceFileItem.VirtualFolder ParentFolder;

		public string UniqueID
		{
			get
			{
				// Prefers the on-disk name, as in "target:libfoo.a:/b/lib". Two targets with the
				// same name in one build directory would therefore share an identifier.
				return "target:" + (this.Info.nameOnDisk ?? this.Info.name) + ":" + this.BuildDirectory;
			}
		}

		public string TargetKey
		{
			get
			{
				// Adds the project name and source directory, as in
				// "target:core:/src:libfoo.a:/b/lib".
				return "target:" + this.Project?.Name + ":" + this.Project.SourceDirectory + ":" + this.Info.nameOnDisk + ":" + this.BuildDirectory;
			}
		}

		/// <summary>
		/// The first artifact path when one exists, otherwise build directory plus name, as in
		/// "/b/lib/libfoo.a". ApplyTranslationSettings uses it both to find duplicates and to match
		/// link paths.
		/// </summary>
		public string Title => this.OutputOverride ?? (this.BuildDirectory + "/" + (this.Info.nameOnDisk ?? this.Info.name));

		public ChildItemNode[] ArtifactPaths
		{
			get
			{
				return this.artifactPaths;
			}
			internal set
			{
				this.artifactPaths = value;
			}
		}

		public ResourceDirectory[] ResourceDirectories
		{
			get
			{
				return this.resourceDirectories;
			}
			internal set
			{
				this.resourceDirectories = value;
			}
		}

		public ChildItemNode Location
		{
			get
			{
				return this.location;
			}
			internal set
			{
				this.location = value;
			}
		}

		public DebugOnlyTarget DebugTarget
		{
			get
			{
				return this.debugTarget;
			}
			internal set
			{
				this.debugTarget = value;
			}
		}

		/// <summary>
		/// Leaves out null slots, files without a path and generated files.
		/// </summary>
		public IEnumerable<TargetSources.SourceFile> CompiledSources => this.Sources.Sources.EnsureNotNull().Where((TargetSources.SourceFile a) => a != null && a.Path != null && !a.IsGenerated);

		public IEnumerable<ChildItemNode> SourcePaths => this.CompiledSources.Select((TargetSources.SourceFile a) => a.Path);

		public IEnumerable<BuildRequest3> Children
		{
			get
			{
				if (this.DebugTarget != null)
				{
					return new BuildRequest3[0];
				}
				// Debug-only targets have no children. Other targets show their references, plus
				// their outputs only when they are not an object library and have at least one
				// external artifact.
				return new BuildRequest3[2]
				{
					this.References,
					(this.Info.type == "OBJECT_LIBRARY" || this.Outputs?.HasExternalOutput != true) ? null : this.Outputs
				}.Where((BuildRequest3 a) => a != null);
			}
		}

		/// <summary>
		/// Comes from the host only when the host is an IOrderedEntity; otherwise null.
		/// </summary>
		public int? Order => (this.Host as IOrderedEntity)?.Order;

		public override string ToString()
		{
			return this.Title;
		}

		/// <summary>
		/// Each directory combines the project root with the target's relative path, or "." when
		/// that path is null. The first artifact's full path becomes OutputOverride, and so the
		/// Title.
		/// </summary>
		private BuildTarget(ProjectNode2 project, TargetBase info, TargetSources sources)
		{
			this.Project = project;
			this.Info = info;
			this.Sources = sources;
			this.SourceDirectory = PathHelper.NormalizeUnixPath(PathHelper.Combine(project.Paths.source, info.paths.source ?? "."));
			this.BuildDirectory = PathHelper.NormalizeUnixPath(PathHelper.Combine(project.Paths.build, info.paths.build ?? "."));
			if (this.Sources.Artifacts != null)
			{
				this.Outputs = new OutputList
				{
					Target = this,
					Outputs = this.Sources.Artifacts
				};
				if (this.Outputs.Outputs.Length != 0)
				{
					this.OutputOverride = this.Outputs.Outputs[0].Path.FullPath;
				}
			}
		}

		public BuildTarget(ProjectNode2 prj, VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Target target)
			: this(prj, target, new TargetSources(target, prj.Paths, PathHelper.NormalizeUnixPath(PathHelper.Combine(prj.Paths.source, target.paths.source ?? "."))))
		{
			// Collects one statement per distinct backtrace index from compile options, defines,
			// includes and link fragments. A later kind with the same index overwrites the name of
			// an earlier one.
			this.Backtrace = this.ExpandBacktrace(this.Info.backtrace);
			Dictionary<int, BacktraceStatement> dictionary = new Dictionary<int, BacktraceStatement>();
			foreach (VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroup compileGroup in target.compileGroups.EnsureNotNull())
			{
				foreach (VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CommandFragment commandFragment in (compileGroup.traceableCompileCommandFragments ?? compileGroup.compileCommandFragments).EnsureNotNull())
				{
					dictionary[commandFragment.backtrace] = new BacktraceStatement
					{
						Backtrace = commandFragment.backtrace,
						StatementName = "target_compile_options"
					};
				}
				foreach (VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroupBase.Define define in compileGroup.defines.EnsureNotNull())
				{
					dictionary[define.backtrace] = new BacktraceStatement
					{
						Backtrace = define.backtrace,
						StatementName = "target_compile_definitions"
					};
				}
				foreach (VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CompileGroupBase.Include include in compileGroup.includes.EnsureNotNull())
				{
					dictionary[include.backtrace] = new BacktraceStatement
					{
						Backtrace = include.backtrace,
						StatementName = "target_include_directories"
					};
				}
			}
			foreach (VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.CommandFragment commandFragment2 in target.link.traceableCommandFragments.EnsureNotNull())
			{
				dictionary[commandFragment2.backtrace] = new BacktraceStatement
				{
					Backtrace = commandFragment2.backtrace,
					StatementName = "target_link_libraries"
				};
			}
			// Index 0 is dropped because backtrace expansion treats node 0 as "no backtrace". Each
			// remaining statement then takes the command name recorded at its node when one
			// exists.
			this.Statements = dictionary.Values.Where((BacktraceStatement a) => a.Backtrace != 0).ToArray();
			for (int i = 0; i < this.Statements.Length; i++)
			{
				string statementName = ExpandBacktraceNode(this.Statements[i].Backtrace).StatementName;
				if (statementName != null)
				{
					// Statements is an array of structs, so assigning through the index changes
					// the stored element itself.
					this.Statements[i].StatementName = statementName;
				}
			}
		}

		/// <summary>
		/// Server-API form. The target is converted, and its backtraces are rebuilt into a graph.
		/// Every AddBacktrace call must come before Build, and ExpandBacktrace must come after it,
		/// because it reads backtraceGraph.nodes.
		/// </summary>
		public BuildTarget(ProjectNode2 project, CMakeServerClient.Message.Reply.CodeModel.Target target)
			: this(project, CMakeCodeModelCache.ConvertTarget(project, target), new TargetSources(target))
		{
			BacktraceGraphBuilder builder = new BacktraceGraphBuilder();
			this.Info.backtrace = builder.AddBacktrace(target.crossReferences?.backtrace);
			this.Statements = target.crossReferences?.relatedStatements?.ArraySelect((CMakeServerClient.Message.Reply.CodeModel.StatementReference a) => new BacktraceStatement
			{
				StatementName = a.statementType,
				Backtrace = builder.AddBacktrace(a.backtrace)
			});
			this.Info.backtraceGraph = builder.Build();
			this.Backtrace = this.ExpandBacktrace(this.Info.backtrace);
		}

		/// <summary>
		/// Walks parent links from the given node and expands each node on the way. The walk stops
		/// at node 0, at an index out of range or at a node already visited. For example, 3→1→0
		/// yields the entries for 3 and then 1. It returns null when there is no graph.
		/// </summary>
		public Dravidor.PropertyEngine.TargetBacktraceEntry[] ExpandBacktrace(int backtrace)
		{
			if (this.Info.backtraceGraph.nodes == null)
			{
				return null;
			}
			List<Dravidor.PropertyEngine.TargetBacktraceEntry> list = new List<Dravidor.PropertyEngine.TargetBacktraceEntry>();
			HashSet<int> hashSet = new HashSet<int>();
			for (int num = backtrace; num >= 0 && num < this.Info.backtraceGraph.nodes.Length; num = this.Info.backtraceGraph.nodes[num].parent)
			{
				if (hashSet.Contains(num) || num == 0)
				{
					break;
				}
				hashSet.Add(num);
				list.Add(this.Info.backtraceGraph.ExpandNode(num, this.Project.Paths.source));
			}
			return list.ToArray();
		}

		public Dravidor.PropertyEngine.TargetBacktraceEntry ExpandBacktraceNode(int node)
		{
			return this.Info.backtraceGraph.ExpandNode(node, this.Project.Paths.source);
		}

		/// <summary>
		/// Node 0 is a default placeholder, so index 0 can mean "no backtrace". Every node gets its
		/// own file and command entry, with no deduplication.
		/// </summary>
		private class BacktraceGraphBuilder
		{
			private List<string> files = new List<string>();

			private List<string> commands = new List<string>();

			private List<VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.BacktraceGraph.Node> nodes = new List<VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.BacktraceGraph.Node>
			{
				default(VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.BacktraceGraph.Node)
			};

			/// <summary>
			/// Adds entries from last to first, so the last one becomes the root. For example,
			/// [A,B,C] gives C as 1 (parent 0), B as 2 (parent 1) and A as 3 (parent 2), and the
			/// call returns 3. Empty or null input returns 0.
			/// </summary>
			public int AddBacktrace(CMakeServerClient.Message.Reply.CodeModel.BacktraceEntry[] entries)
			{
				if (entries.IsNullOrEmpty())
				{
					return 0;
				}
				int parent = 0;
				for (int i = entries.Length - 1; i >= 0; i--)
				{
					parent = this.AddNode(entries[i], parent);
				}
				return parent;
			}

			private int AddNode(CMakeServerClient.Message.Reply.CodeModel.BacktraceEntry entry, int parent)
			{
				// The node's file and command indexes equal the list counts before the paths are
				// appended, so the three lists stay aligned.
				int index = this.nodes.Count;
				this.nodes.Add(new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.BacktraceGraph.Node
				{
					command = this.commands.Count,
					file = this.files.Count,
					line = entry.lineNumber,
					parent = parent
				});
				this.files.Add(entry.path);
				this.commands.Add(entry.name);
				return index;
			}

			internal VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.BacktraceGraph Build()
			{
				return new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase.BacktraceGraph
				{
					commands = this.commands.ToArray(),
					files = this.files.ToArray(),
					nodes = this.nodes.ToArray()
				};
			}
		}

		public struct BacktraceStatement
		{
			public string StatementName;

			public int Backtrace;

			public override string ToString()
			{
				return this.StatementName;
			}
		}
	}

	public class ProjectNode2 : BuildRequest3
	{
		public readonly ProjectModel Model;

		public readonly string Name;

		public readonly string BuildDirectory;

		public readonly string SourceDirectory;

		public readonly CMakeFileAPIModel.CodeModel.CodeModelPaths Paths;

		public BuildTarget[] Targets;

		public BuildTarget[] ActiveTargets
		{
			get
			{
				// Active targets are those whose ParentFolder is null (not put in a virtual folder). A null Targets array yields an empty
				// result.
				return this.Targets.EnsureNotNull().Where((BuildTarget a) => a.ParentFolder == null).ToArray();
			}
		}

		public string UniqueID
		{
			get
			{
				return "prj:" + this.Name + ":" + this.BuildDirectory;
			}
		}

		/// <summary>
		/// Gives each target a Location under the project's source directory, using "(target)" when
		/// the target has no name. Nothing happens when the project has no source directory.
		/// </summary>
		internal void AssignBuildPaths()
		{
			if (this.SourceDirectory != null)
			{
				DebugContext resolver = new DebugContext(this.SourceDirectory, ItemSortOrder.d);
				BuildTarget[] targets = this.Targets;
				foreach (BuildTarget target in targets)
				{
					target.Location = resolver.GetChild(target.SourceDirectory + "/" + (target.Info.name ?? "(target)"));
				}
			}
		}

		public ProjectNode2(ProjectModel model, CMakeServerClient.Message.Reply.CodeModel.Project project)
		{
			this.Model = model;
			this.Name = project.name;
			this.SourceDirectory = project.sourceDirectory;
			this.BuildDirectory = project.buildDirectory;
			this.Paths = new CMakeFileAPIModel.CodeModel.CodeModelPaths
			{
				source = project.sourceDirectory,
				build = project.buildDirectory
			};
			// Server-API form, in which the reply carries the project's directories and targets
			// directly.
			this.Targets = project.targets.EnsureNotNull().ArraySelect(new Func<CMakeServerClient.Message.Reply.CodeModel.Target, BuildTarget>(CreateTarget));
		}

		public ProjectNode2(ProjectModel model, VisualGDB.Core.CMakeClient.CMakeFileAPIModel.CodeModel codeModel, CMakeFileAPIModel.CodeModel.Project project, CMakeFileAPIModel.CodeModel.Configuration configuration)
		{
			this.Model = model;
			this.Name = project.name;
			// File-API form. The project's first directory index picks its directory, or 0 when
			// there is none. Target indexes that do not resolve to a loaded target are dropped.
			CMakeFileAPIModel.CodeModel.Directory directory = configuration.directories.TryGet(project.directoryIndexes?.FirstOrDefault() ?? 0);
			this.SourceDirectory = PathHelper.NormalizeUnixPath(PathHelper.Combine(codeModel.paths.source, directory.source));
			this.BuildDirectory = PathHelper.NormalizeUnixPath(PathHelper.Combine(codeModel.paths.build, directory.build));
			this.Paths = codeModel.paths;
			this.Targets = project.targetIndexes.EnsureNotNull().Select((int index) => configuration.LoadedTargets.TryGet(index))
				.Where((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Target t) => t != null)
				.Select((VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Target t) => new BuildTarget(this, t))
				.ToArray();
		}

		private BuildTarget CreateTarget(CMakeServerClient.Message.Reply.CodeModel.Target target)
		{
			return new BuildTarget(this, target);
		}
	}

	public struct SourceLocation
	{
		public string File;

		public int Line;
		public SourceLocation(Dravidor.PropertyEngine.TargetBacktraceEntry entry)
		{
			this.File = PathHelper.NormalizeUnixPath(entry.RawFilePath);
			this.Line = entry.LineNumber;
		}

		public override string ToString()
		{
			// Formats as file:line, for example "/src/CMakeLists.txt:12".
			return string.Format("{0}:{1}", this.File, this.Line);
		}
	}

	public class ResourceDirectory : BuildRequest3, IItemExpandable
	{
		internal BuildTarget Owner;
		public ResourceDirectoryReference Reference;
		public ChildItemNode[] Directories;

		public string IdOverride;

		public string UniqueID
		{
			get
			{
				return this.IdOverride ?? ("rdir://" + this.Owner?.UniqueID + "/" + this.Reference?.RelativePath);
			}
		}
	}

	public enum SourceKind
	{
		Unspecified,
		Library,
		Executable,
		Module
	}
}
