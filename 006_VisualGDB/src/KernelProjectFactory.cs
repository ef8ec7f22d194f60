using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using GalleRio.CppEngine;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.AdvancedProjectSubsystem;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// The project object of a kernel release project (a .vkrnlrelease file, written next to a release
/// of the kernel release store): Configuration is the release project file, which names the
/// kernel version, the machine the release is stored on and the machine its sources were built
/// on. The nested ProjectBuilder makes the release's code model cache (the .vkrnlcache file the
/// project names), and ApplyVersion sets up the release project of a kernel version for a kernel
/// module project and adds it to the solution.
/// </summary>
internal class KernelProjectFactory : IAsyncLifecycle
{
	/// <summary>
	/// The file the kbuild command lines of a release are saved in, next to the release project;
	/// the same name as a kernel project's saved code model.
	/// </summary>
	public const string CommandLinesFileName = "KernelBuildCommandLines.txt";

	readonly ProjectImageList imageList;

	/// <summary>The path of the .vkrnlrelease file.</summary>
	public readonly string ProjectFilePath;

	/// <summary>The release project file as it was loaded.</summary>
	public readonly KernelReleaseProject Configuration;

	public KernelProjectFactory(ProjectImageList images, string projectFile)
	{
		imageList = images;
		ProjectFilePath = projectFile;
		Configuration = XmlTools.LoadObject<KernelReleaseProject>(projectFile) ?? throw new Exception(projectFile + " is not a kernel release project");
	}

	/// <summary>
	/// True when the URL names a file of this project's release: packed release files are given
	/// as "vkrnl-release://&lt;release&gt;/..." (see KernelSourcePaths), so the URL must be the
	/// release root of the project's kernel version or lie below it.
	/// </summary>
	public bool OwnsRelease(string url)
	{
		if (string.IsNullOrEmpty(url) || Configuration?.KernelVersion.Release == null)
			return false;
		string root = KernelSourcePaths.MakeReleaseQualifier(Configuration.KernelVersion);
		return url == root || url.StartsWith(root + "/", StringComparison.Ordinal);
	}

	/// <summary>
	/// Opens the release of <paramref name="version"/> for a kernel module project: the release is
	/// looked up in the store of the project's build machine (this computer when the project has no
	/// build machine), its release project is written (or refreshed) with the module project's
	/// machine as the source machine, its code model cache is made when it has none yet, and the
	/// release project is added to the solution.
	/// </summary>
	public static void ApplyVersion(KernelVersion version, RemoteHostSettings remoteHost, bool isBuildEnabled, string moduleBuildDirectory)
	{
		using (var store = new KernelReleaseStore(isBuildEnabled ? remoteHost : null))
		{
			KernelRelease release = store.FindRelease(version, false) ?? throw new Exception("Kernel release " + version + " is not installed in " + store);
			string projectFile = store.RegenerateReleaseProject(release, moduleBuildDirectory, remoteHost);
			string projectDir = Path.GetDirectoryName(projectFile);
			var project = XmlTools.LoadObject<KernelReleaseProject>(projectFile);
			string cacheFile = Path.Combine(projectDir, project.CacheFile);

			// An existing cache is kept: it is made again only through the release project, so
			// opening a release twice does not query the kernel build twice.
			if (!File.Exists(cacheFile))
			{
				using (var index = RemoteHostSettings.IsValid(project.SourceMachine) ? new RemoteFileIndex(project.SourceMachine) : null)
				{
					var builder = new ProjectBuilder(project, projectDir, store.UsePackedFiles && KernelBinaryInspector.GetPackInfo(release) != null, index, true);
					var profile = HostHelpers.AppServices.ExecuteSafe(new IOperationCallback<CacheFile.CachedProfile>(builder.Build), "Building kernel release code model", 0,
						"Querying kernel build commands", "Detecting compiler settings", "Building code model");
					File.WriteAllBytes(cacheFile, profile.ToBytes());
				}
			}

			HostHelpers.AppServices.ProjectRegistry?.ProjectCollection.GetOrAddProject(projectFile);
		}
	}

	/// <summary>
	/// Makes the code model cache of a kernel release project: the kbuild command lines of the
	/// release's kernel (a dry run of make in the kernel's source directory on the source machine,
	/// or the lines saved by an earlier run) become a kernel tree model (vmlinux and one node per
	/// module, with headers and Makefiles attached), the compiler flags of its files are worked out
	/// for the code engine, and CacheFile.CacheBuilder turns both into the cache.
	/// </summary>
	public class ProjectBuilder
	{
		readonly KernelReleaseProject project;
		readonly string projectDirectory;
		readonly bool usePackedRelease;
		readonly RemoteFileIndex sourceMachine;
		readonly bool reuseSavedCommandLines;

		/// <summary>
		/// With <paramref name="usePackedRelease"/> the release's sources are taken from its kernel
		/// pack (paths become release URLs); otherwise from the release's local copy when the
		/// release is stored on this computer, else through <paramref name="sourceMachine"/> (paths
		/// become its URLs). With <paramref name="reuseSavedCommandLines"/> the command lines saved
		/// in the project directory are used instead of querying the kernel build again.
		/// </summary>
		public ProjectBuilder(KernelReleaseProject project, string projectDirectory, bool usePackedRelease, RemoteFileIndex sourceMachine, bool reuseSavedCommandLines)
		{
			this.project = project ?? throw new ArgumentNullException(nameof(project));
			this.projectDirectory = projectDirectory;
			this.usePackedRelease = usePackedRelease;
			this.sourceMachine = sourceMachine;
			this.reuseSavedCommandLines = reuseSavedCommandLines;
		}

		public CacheFile.CachedProfile Build()
		{
			return Build(null);
		}

		public CacheFile.CachedProfile Build(IBuildTask task)
		{
			KernelRelease release;
			bool storeIsLocal;
			using (var store = new KernelReleaseStore(project.BuildMachine))
			{
				release = store.FindRelease(project.KernelVersion, false);
				storeIsLocal = store.IsLocal;
			}
			if (release == null)
				throw new Exception("Kernel release " + project.KernelVersion + " is not installed on " + (project.BuildMachine?.ToString() ?? "this computer"));
			if (!usePackedRelease && !storeIsLocal && sourceMachine == null)
				throw new Exception("The sources of kernel release " + project.KernelVersion + " are stored on " + project.BuildMachine + " and can only be read through the source machine");

			// The compiler is probed and the system headers are fetched on the machine the kernel
			// was built on, as the kbuild query runs there too.
			if (!RemoteHostSettings.IsValid(project.SourceMachine))
				throw new Exception("The kernel release project does not name the machine the kernel was built on");

			using (TargetController target = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(project.SourceMachine, AccessFlags8.None, null))
			{
				var model = LoadCodeModel(release, target, task);
				task?.ReportTaskCompletion(true);

				// A packed release holds its sources under its release URL. A release stored on
				// this computer is read from its local copy; one stored on another machine (its
				// source directory is a path there) through the index of the source machine.
				var paths = new KernelSourcePaths(usePackedRelease || storeIsLocal ? null : sourceMachine, release, usePackedRelease);
				var flags = new KernelJalsaVioProvider(project, paths, model, target, usePackedRelease).BuildCompilerFlags(task, out CompilerFlagsForJalsaVio jalsaVioFlags);
				task?.ReportTaskCompletion(true);

				task?.ReportTaskProgress("Building code model...");
				var result = new CacheFile.CacheBuilder(model, flags, jalsaVioFlags, sourceMachine, SourceFileCategoryConfig.Load(), paths).Build();
				task?.ReportTaskCompletion(true);
				return result;
			}
		}

		/// <summary>
		/// The kernel tree model of the release, with paths relative to the kernel's source
		/// directory: compile commands outside modules (except the host tools under scripts/)
		/// are the inputs of vmlinux, and each linked module is one of Modules.
		/// </summary>
		ItemNode.KernelTreeItem LoadCodeModel(KernelRelease release, TargetController target, IBuildTask task)
		{
			string commandLinesFile = Path.Combine(projectDirectory, CommandLinesFileName);
			if (!reuseSavedCommandLines || !File.Exists(commandLinesFile))
				QueryCommandLines(release, target, commandLinesFile, task);

			task?.ReportTaskProgress("Parsing " + commandLinesFile + "...");
			var context = new DebugContext(null, ItemSortOrder.Default);
			var graph = BuildGraph.ParseLog(File.ReadLines(commandLinesFile), context, null);
			if (graph.Commands.Count == 0)
				throw new Exception("Kernel code model from " + commandLinesFile + " does not contain any non-module files");

			var vmlinux = new BuildGraph.BuildNode
			{
				Output = context.GetOrCreate("vmlinux"),
				Arguments = new string[0],
				Inputs = graph.Commands.Where(c => !c.Input.RelativePath.StartsWith("scripts/")).Select(c => new BuildGraph.BuildInput(c)).ToList()
			};
			var model = new ItemNode.KernelTreeItem(vmlinux, graph, Path.Combine(projectDirectory, KernelReleaseStore.ReleaseProjectFileName), release.AbsoluteOriginalSourceDirectory)
			{
				KernelRelease = release
			};

			// Sorted by output path, so the cache lists modules in the same order every time.
			foreach (var module in graph.Nodes.Values.OrderBy(m => m.Output?.ToString() ?? ""))
				model.Modules.Add(new ItemNode.ModuleNode(module, model));

			task?.ReportTaskProgress("Attaching headers and Makefiles...");
			var categories = SourceFileCategoryConfig.Load();
			KernelBuildCodeModel.AttachHeadersAndMakefiles(model, null, null, null, new FileTypeRegistry(categories.Categories), null, ListSourceFiles(release, task));
			return model;
		}

		/// <summary>
		/// Runs the code model query of kernel projects (make V=1 with the configured query
		/// arguments, a dry run by default, and the release's cross-compilation flags) in the
		/// kernel's source directory on the source machine, and saves its output. The output goes
		/// to a temporary file first, so a failed query keeps the lines saved earlier.
		/// </summary>
		void QueryCommandLines(KernelRelease release, TargetController target, string commandLinesFile, IBuildTask task)
		{
			string sourceDirectory = release.AbsoluteOriginalSourceDirectory;
			if (string.IsNullOrEmpty(sourceDirectory))
				throw new Exception("The kernel release does not record its source directory on " + project.SourceMachine);

			ModifiedEnvirionment env = null;
			string arguments = "V=1 " + (HostHelpers.AppServices.AppSettings.Kernel.CodeModelQueryArguments ?? "") + LinuxKernelModuleBuilder.BuildCrossCompileArguments(release.CrossCompiler, ref env);
			task?.ReportTaskProgress("Querying kernel build commands...");
			task?.AppendLogLine("make " + arguments + " (in " + sourceDirectory + ")");

			// Failing files do not stop the query (-i by default), so the exit code is not checked:
			// an output without compile commands is reported when it is parsed.
			var lines = target.ExecuteCapture(out int exitCode, "make", arguments, sourceDirectory, env, -1, false, CommandFlags.None, null);
			if (lines == null)
				throw new Exception("Failed to run make in " + sourceDirectory + " on " + project.SourceMachine);

			Directory.CreateDirectory(projectDirectory);
			string tempFile = commandLinesFile + ".tmp";
			File.WriteAllLines(tempFile, lines);
			if (File.Exists(commandLinesFile))
				File.Delete(commandLinesFile);
			File.Move(tempFile, commandLinesFile);
			task?.AppendLogLine(string.Format("Received {0} output lines from GNU Make", lines.Count));
		}

		/// <summary>
		/// The files of the release's kernel sources, relative to the source directory: listed on
		/// the source machine when there is an index of it, else from the local copy of the
		/// release; none when neither is there (a packed release without a source machine).
		/// </summary>
		IEnumerable<string> ListSourceFiles(KernelRelease release, IBuildTask task)
		{
			string remoteDirectory = release.AbsoluteOriginalSourceDirectory;
			if (sourceMachine != null && !string.IsNullOrEmpty(remoteDirectory))
			{
				string root = remoteDirectory.TrimEnd('/') + "/";
				return sourceMachine.ListFiles(remoteDirectory).Where(f => f.StartsWith(root)).Select(f => f.Substring(root.Length)).ToList();
			}

			string localDirectory = release.LocalSourceDirectory;
			if (string.IsNullOrEmpty(localDirectory) || !Directory.Exists(localDirectory))
				return new string[0];

			string fullRoot = Path.GetFullPath(localDirectory).TrimEnd('\\', '/');
			task?.ReportTaskProgress("Scanning " + fullRoot + "...");
			return Directory.GetFiles(fullRoot, "*", SearchOption.AllDirectories)
				.Where(f => f.StartsWith(fullRoot, StringComparison.InvariantCultureIgnoreCase))
				.Select(f => f.Substring(fullRoot.Length).TrimStart('\\', '/').Replace('\\', '/'))
				.ToList();
		}
	}
}
