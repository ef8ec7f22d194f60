/*
 * Builds the IntelliSense code model for a Linux kernel or kernel module project by running KBuild
 * in verbose mode and parsing the compiler command lines it prints. Execute first applies any
 * cached log as a non-final model, then runs the query and applies the fresh log as final. For
 * custom kernels it can skip the query when a find-based snapshot of file sizes and change times
 * is unchanged. ApplyPreciseCodeModel turns the log into a module item or a kernel tree item and
 * raises CodeModelLoaded. AttachHeadersAndMakefiles then hangs headers, Makefiles and .config
 * under the modules whose output directory matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel;
using VisualGDBExtensibility;

internal class KernelBuildCodeModel : ExclusiveWorker
{
    /// <summary>
    /// Source of the ".ko" name in the file-scan fallback, and passed on to the kernel tree item.
    /// </summary>
    protected readonly string ModuleFilePath;

    public KernelBuildCodeModel(ProjectContext4 context, RemoteFileIndex fileIndex, ICommandOutput output, FileTypeRegistry progress, string moduleFilePath) : base(context, fileIndex, output, progress, null)
    {
        ModuleFilePath = moduleFilePath;
    }

    /// <summary>
    /// Model is left null when Error is set. IsFinal is false only for the preview built from the
    /// cached log.
    /// </summary>
    public class CodeModelLoadedEventArgs : EventArgs
    {
        public ItemNode.CodeModelHolder Model;
        public Exception Error;
        public bool IsFinal;
    }

    public event EventHandler<CodeModelLoadedEventArgs> CodeModelLoaded;

    /// <summary>
    /// Reports the failure as a final event, so listeners waiting for IsFinal stop waiting.
    /// </summary>
    protected override void OnError(Exception e)
    {
        CodeModelLoaded?.Invoke(this, new CodeModelLoadedEventArgs() { Error = e, IsFinal = true });
    }

    protected override void Execute()
    {
        // Only kernel build subsystems are handled; any other subsystem type yields null here.
        var kbuildSourceFile = BuildContext.GetBuildSubsystemAs<EmbeddedReleaseInfo>(false);
        if (kbuildSourceFile == null)
            throw new Exception("Invalid kernel build subsystem");

        GC.Collect();
        var cachedModelFile = System.IO.Path.Combine(((ProjectInfo2)BuildContext).ProjectFolder, "KernelBuildCommandLines.txt");
        bool loadedCache = false;

        // The cached log is applied as non-final. On failure loadedCache stays false, which also
        // rules out skipping the query below.
        if (File.Exists(cachedModelFile))
        {
            Logger?.Write("Loading cached code model from " + cachedModelFile + "...", false, null);
            try
            {
                ApplyPreciseCodeModel(kbuildSourceFile, cachedModelFile, false);
                loadedCache = true;
            }
            catch (Exception ex)
            {
                Logger?.Write("Failed to apply code model from cached file: " + ex.ToString(), false, null);
            }
        }

        // When Options is null, the source tree is the local project directory. A short-lived
        // ProjectBuildContext prepares the build first, which the log message describes as
        // uploading changed sources.
        if (Options == null)
        {
            Logger?.Write("Checking if any source files need uploading...", false, null);
            using (var syncContext = new ProjectBuildContext(((ProjectInfo2)BuildContext).ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, null, Logger?.Context))
                syncContext.PrepareBuild(false);

        }

        Logger?.Write("Querying precise code model from KBuild... This may take a few minutes.", false, null);
        // The make command runs verbosely so that every compile line appears in the output. The
        // settings' query arguments are appended, then variables are expanded.
        var codeModelAction = kbuildSourceFile.CreateBuildCommand(new KernelBuildCommandArguments { Context = BuildContext, VerboseMake = true, SkipCustomOverrides = true });
        codeModelAction.AppendArguments(HostHelpers.AppServices.AppSettings.Kernel.CodeModelQueryArguments);
        codeModelAction = BuildContext.CommandTransformer.ExpandVariables(codeModelAction, true);


        bool isVLK = kbuildSourceFile is CustomKernelBuilder;
        bool skipQuery = false;
        var kernelFilesStatsFile = System.IO.Path.Combine(((ProjectInfo2)BuildContext).ProjectFolder, "KernelFileStats.txt");
        // The skip check needs a custom kernel builder, an earlier snapshot, and a cached model
        // that loaded; without that model, skipping would leave nothing applied.
        if (isVLK && File.Exists(kernelFilesStatsFile) && loadedCache)
        {
            Logger?.Write("Checking for file modifications...", false, null);
            var tempFile = kernelFilesStatsFile + ".tmp";
            GetKernelFileStats(codeModelAction, tempFile);
            // The two find listings are compared as whole texts, so any added, removed, resized or
            // re-timestamped file forces a new query.
            if (File.Exists(kernelFilesStatsFile) && File.Exists(tempFile) && File.ReadAllText(kernelFilesStatsFile) == File.ReadAllText(tempFile))
            {
                Logger?.Write("No modifications found. Skipping kbuild query.", false, null);
                skipQuery = true;
            }
            else
            {
                // Rotate the temp file
                Logger?.Write("Found changed files since last query (see " + kernelFilesStatsFile + ".old vs " + kernelFilesStatsFile + ".new). Rerunning kbuild query..", false, null);
                // Stale .old and .new files are deleted first because File.Move throws when the
                // destination exists. Afterwards the main stats file is gone until it is rewritten
                // once the query succeeds.
                if (File.Exists(kernelFilesStatsFile + ".old"))
                    File.Delete(kernelFilesStatsFile + ".old");
                if (File.Exists(kernelFilesStatsFile + ".new"))
                    File.Delete(kernelFilesStatsFile + ".new");
                if (File.Exists(kernelFilesStatsFile))
                    File.Move(kernelFilesStatsFile, kernelFilesStatsFile + ".old");
                File.Move(tempFile, kernelFilesStatsFile + ".new");
            }
        }

        if (!skipQuery)
        {
            Logger?.Write(codeModelAction.CommandLine, false, null);

            // Make output is streamed to a .tmp file, so the cached log is replaced only after
            // make finishes.
            string tempCodeModelFile = cachedModelFile + ".tmp";

            int lineCount;
            using (var logReader = new FileLogger(tempCodeModelFile))
            {
                using (BuildContext.DefaultHostContext.StartProcess(logReader, codeModelAction, CommandFlags.None))
                {
                    while (true)
                    {
                        // Index 0 means cancellation and 1 means completion. Anything else is the
                        // 10-second timeout, which prints progress: a 35-second run prints three
                        // "still running" lines.
                        var idx = WaitHandle.WaitAny(new WaitHandle[] { cancelEvent, logReader.CompletedEvent }, 10000);
                        if (idx == 0)
                            throw new OperationCanceledException();

                        // Timeout
                        if (idx != 1)
                        {
                            string approx = "";
                            if (isVLK)
                                approx = ", ~60K lines typical for kernel builds";
                            Logger?.Write(string.Format("... KBuild is still running ({0} log lines received{1}, saved to {2}) ...", logReader.LineCount, approx, tempCodeModelFile), false, null);
                            continue;
                        }

                        break;
                    }
                }
                // The line count is read after the process handle is disposed but while the logger
                // is still open.
                lineCount = logReader.LineCount;
            }

            if (File.Exists(cachedModelFile))
                File.Delete(cachedModelFile);

            // The move is retried until it succeeds. If the user declines the retry prompt, which
            // runs through HostHelpers, the original exception is rethrown.
            for (; ; )
            {
                try
                {
                    File.Move(tempCodeModelFile, cachedModelFile);
                    break;
                }
                catch (Exception ex)
                {
                    if (!HostHelpers.InvokeWithResult<bool>(() => MessageDialogs.AskRetryCancel(ex.Message)))
                        throw;
                }
            }

            if (isVLK)
            {
                // Records a fresh snapshot as the baseline for the next skip check.
                GetKernelFileStats(codeModelAction, kernelFilesStatsFile);
            }

            Logger?.Write(string.Format("Received {0} output lines from GNU Make", lineCount), false, null);
        }

        // Always runs, even when the query was skipped, so a second event with IsFinal true
        // follows the cached preview.
        ApplyPreciseCodeModel(kbuildSourceFile, cachedModelFile, true);
    }

    /// <summary>
    /// Runs find in make's working directory, writing one line per regular file with its path, size
    /// and change time. It waits only for completion or cancellation.
    /// </summary>
    private void GetKernelFileStats(CommandLineAction codeModelAction, string tempFile)
    {
        using (var fileReader = new FileLogger(tempFile))
        {
            using (var fileFinder = BuildContext.DefaultHostContext.StartProcess(fileReader, new CommandLineAction {Command = "find", Arguments = ". -type f -printf '% p |% s |% C@\\n'", WorkingDirectory = codeModelAction.WorkingDirectory}, CommandFlags.None))
            {
                int idx;
                do
                {
                    idx = WaitHandle.WaitAny(new WaitHandle[] { cancelEvent, fileReader.CompletedEvent }, 10000);
                    if (idx == 0)
                        throw new OperationCanceledException();
                } while (idx != 1);
            }
        }
    }

    /// <summary>
    /// Yields lines lazily from the bytes; the reader is disposed when enumeration ends.
    /// </summary>
    private IEnumerable<string> ReadLines(byte[] data)
    {
        using (var sr = new StreamReader(new MemoryStream(data)))
            while (!sr.EndOfStream)
            {
                string l = sr.ReadLine();
                if (l == null)
                    yield break;
                yield return l;
            }
    }

    /// <summary>
    /// Reads locally when Options is null; otherwise fetches the text through Options and logs the
    /// byte count.
    /// </summary>
    IEnumerable<string> GetLines(string path)
    {
        if (Options == null)
            return File.ReadLines(path);
        Logger?.Write("Fetching " + path + "...", false, null);
        var anf = Options.OpenFile(Options.ReadText(path));
        Logger?.Write(string.Format("Fetched {0} bytes", anf.Contents?.Length), false, null);
        return ReadLines(anf.Contents);
    }


    /// <summary>
    /// Decides whether the kernel release store is given the remote host.
    /// </summary>
    private bool HasBuildHost => BuildContext.GetBackendAs<LinuxKernelProjectSubsystem>().HasBuildHost;

    /// <summary>
    /// With isFinal false, any failure to detect the module structure throws, so the caller can
    /// fall back to a fresh query.
    /// </summary>
    private void ApplyPreciseCodeModel(EmbeddedReleaseInfo kbuildSourceFile, string committedFile, bool isFinal)
    {
        KernelRelease referencedRelease = null;
        string projectPath = BuildContext.CommandTransformer.Transform(BuildContext.GetBackendAs<IRemoteSession>().ProjectPath);
        // The local project directory is used for local trees, the transformed remote project path
        // otherwise.
        string root = Options == null ? BuildContext.ProjectDirectory : projectPath;
        string customKernelPath = null;
        var context = new DebugContext(projectPath, ItemSortOrder.Default);

        ItemNode.CodeModelHolder model;
        var moduleBuilder = kbuildSourceFile as LinuxKernelModuleBuilder;
        if (moduleBuilder != null)
        {
            try
            {
                // The custom kernel project path is resolved against the project file's folder.
                // Any exception, such as a missing saved file name, leaves it null.
                if (moduleBuilder.CustomKernelProjectPath != null)
                    customKernelPath = Path.Combine(Path.GetDirectoryName(((ProjectInfo2)BuildContext).ProjectSettings2.SavedFileName), moduleBuilder.CustomKernelProjectPath);
            }
            catch
            {
            }

            // A kernel release is looked up only when no custom kernel project is set; lookup
            // errors are logged and leave the release null.
            if (customKernelPath == null)
            {
                using (var releaseStore = new KernelReleaseStore(HasBuildHost ? BuildContext.DefaultRemoteHost : null))
                {
                    try
                    {
                        referencedRelease = moduleBuilder.GetKernelRelease(releaseStore, BuildContext, null);
                    }
                    catch (Exception ex)
                    {
                        Logger?.Write("Failed to lookup referenced kernel release: " + ex.ToString(), false, null);
                    }
                }
            }

            BuildGraph.BuildNode projectStructure = null;
            BuildGraph graph = null;

            if (committedFile != null)
            {
                try
                {
                    var lines = File.ReadLines(committedFile).ToArray();
                    // Files the log refers to are supplied through GetCachedRemoteFile, which
                    // keeps local copies next to the log.
                    graph = BuildGraph.ParseLog(lines, context, name => GetCachedRemoteFile(committedFile, name));

                    // A single node is taken as the module. Otherwise the first node, in
                    // enumeration order, whose title ends with ".o" is used.
                    if (graph.Nodes.Count == 1)
                    {
                        var kvp = graph.Nodes.First();
                        projectStructure = kvp.Value;
                    }
                    else
                        projectStructure = graph.Nodes.Values.FirstOrDefault(m => m.Title?.EndsWith(".o") ?? false);

                    if (projectStructure == null)
                    {
                        Logger?.Write("Failed to detect project structure from build log. Please resolve the build errors first:", false, null);
                        foreach (var line in lines)
                            Logger?.Write("\t" + line, false, null);
                    }
                }
                catch (Exception ex)
                {
                    Logger?.Write(ex.Message, false, null);
                }
            }

            // Final fallback: a synthetic graph with one node named after the module file, for
            // example "drv/hello.c" gives "hello.ko", with one argument-less input per ".c" file
            // found.
            if (projectStructure == null)
            {
                if (!isFinal)
                    throw new Exception("Failed to query code model.");

                List<string> noArguments = null;
                Logger?.Write("Failed to query code model. Trying to reconstruct it from scanning files... IntelliSense will be inaccurate until the build errors are fixed.", false, null);
                var files = ListSourceFiles(root, Options, Logger);

                projectStructure = new BuildGraph.BuildNode { Output = context.GetOrCreate(Path.GetFileNameWithoutExtension(ModuleFilePath) + ".ko") };
                foreach (var f in files)
                {
                    if (f.EndsWith(".c"))
                    {
                        var node = context.GetOrCreate(f);
                        projectStructure.Inputs.Add(new BuildGraph.BuildInput(new BuildGraph.BuildCommand(node, node, noArguments)));
                    }
                }
                graph = new BuildGraph();
                graph.Nodes[projectStructure.Output] = projectStructure;
            }

            // ReferencedRelease is null only when neither the release lookup nor the custom kernel
            // path produced anything.
            model = new ItemNode.KernelModuleItem(projectStructure, graph, BuildContext, Options) { ReferencedRelease = referencedRelease == null && customKernelPath == null ? null : new KernelReleaseNode(referencedRelease, customKernelPath) };
        }
        else if (kbuildSourceFile is CustomKernelBuilder)
            model = DecodeKernelModel(committedFile, true, context);
        else
            throw new Exception("Unknown kernel build subsystem");

        // Headers are attached before the event fires, so listeners see the complete model;
        // attachment errors are logged, not thrown.
        ApplyToModel(model, root, projectPath);
        CodeModelLoaded?.Invoke(this, new CodeModelLoadedEventArgs() { Model = model, IsFinal = isFinal });
        Logger?.Write("Code model successfully loaded.", false, null);
    }

    /// <summary>
    /// The local copy is named by the remote file name and sits beside the log. It is fetched again
    /// when missing or not newer than the log.
    /// </summary>
    private string GetCachedRemoteFile(string committedFile, string name)
    {
        try
        {
            string localPath = Path.Combine(Path.GetDirectoryName(committedFile), PathHelper.GetFileName(name));
            if (!File.Exists(localPath) || File.GetLastWriteTime(localPath) <= File.GetLastWriteTime(committedFile))
            {
                try
                {
                    BuildContext.DefaultHostContext.DownloadOrThrow(PathHelper.Combine(BuildContext.ExecutablePath, name), localPath, null);
                }
                catch
                {
                    // An empty file marks the failed download, so it is not retried until the log
                    // is rewritten.
                    File.WriteAllText(localPath, "");
                }
            }
            return File.ReadAllText(localPath);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void ApplyToModel(ItemNode.CodeModelHolder model, string root, string projectPath)
    {
        AttachHeadersAndMakefiles(model, root, projectPath, Options, Progress, Logger, null);
    }

    /// <summary>
    /// Returns paths relative to root with forward slashes. For example, root "C:\k" and file
    /// "C:\k\drivers\a.c" give "drivers/a.c".
    /// </summary>
    private static IEnumerable<string> ListSourceFiles(string root, IFileSystemEditor fileSystem, ICommandOutput output)
    {
        if (fileSystem != null)
            return fileSystem.ListFiles(root).Where(f => f.StartsWith(root)).Select(f => f.Substring(root.Length).TrimStart('/'));

        string fullRoot = Path.GetFullPath(root);
        output?.Write("Scanning " + fullRoot + "...", false, null);
        string[] files = Directory.GetFiles(fullRoot, "*", SearchOption.AllDirectories);
        output?.Write(string.Format("Found {0} files. Analyzing...", files.Length), false, null);
        return files.Where(f => f.StartsWith(fullRoot, StringComparison.InvariantCultureIgnoreCase)).Select(f => f.Substring(fullRoot.Length).TrimStart('\\').Replace('\\', '/'));
    }

    /// <summary>
    /// One tree level per path segment. Files holds the modules whose output lies directly in that
    /// directory, and the debug name is the slash-prefixed path.
    /// </summary>
    class DirectoryNode
    {
        private readonly string _DebugName;
        public readonly Dictionary<string, DirectoryNode> Children = new Dictionary<string, DirectoryNode>();
        public readonly List<ItemNode.ModuleNode> Files = new List<ItemNode.ModuleNode>();

        public DirectoryNode(string debugName)
        {
            _DebugName = debugName;
        }

        public override string ToString()
        {
            return _DebugName;
        }
    }

    /// <summary>
    /// First builds a directory tree from the module outputs, then places each header, Makefile or
    /// .config by walking that tree. Any exception is logged and the model is left partly attached.
    /// </summary>
    public static void AttachHeadersAndMakefiles(ItemNode.CodeModelHolder model, string codeModelRoot, string projectPath, IFileSystemEditor fileSystem, FileTypeRegistry fileTypes, ICommandOutput progress, IEnumerable<string> sourceFilePaths = null)
    {
        try
        {
            var allSourceFilePaths = sourceFilePaths ?? ListSourceFiles(codeModelRoot, fileSystem, progress);

            var rootDirectory = new DirectoryNode("");
            var referenceItem = model as ItemNode.ReferenceItem2;
            if (referenceItem != null)
                foreach (var module in referenceItem.Modules.EnsureNotNull())
                {
                    string prefix = "";
                    var workingRoot = rootDirectory;
                    var components = module.Command.Output.GetSegments();
                    // The last segment is the file name, so only directories are created; the
                    // prefix grows like "/drivers", then "/drivers/net".
                    for (int i = 0; i < components.Length - 1; i++)
                    {
                        var component = components[i];
                        prefix = prefix + "/" + component;
                        workingRoot = workingRoot.Children.GetOrInsert(component, _ => new DirectoryNode(prefix));
                    }
                    workingRoot.Files.Add(module);
                }

            var context = new DebugContext(projectPath ?? codeModelRoot, ItemSortOrder.Default);
            var fileIcon = ProjectImageList.ImageIndex.File_Header.ToString();

            int processed = 0;
            foreach (var filePath in allSourceFilePaths)
            {
                bool isHeader = false;

                var name = PathHelper.GetFileName(filePath);
                if (name == "Makefile" || name == ".config")
                    isHeader = true;
                else if (fileTypes.GetExtension(name)?.Icon == fileIcon)
                    isHeader = true;

                if (isHeader)
                {
                    var components = filePath.Split('\\', '/');
                    var workingRoot = rootDirectory;

                    // The walk stops at the first segment with no tree node. If the directory
                    // reached has no modules, the file goes to the model root, even when an
                    // ancestor directory has modules.
                    for (int i = 0; i < components.Length - 1; i++)
                    {
                        var component = components[i];
                        var subRoot = workingRoot.Children.GetOrDefault(component);
                        if (subRoot == null)
                            break;
                        workingRoot = subRoot;
                    }
                    // A file whose directory holds several modules is added to each of them.
                    if (workingRoot.Files.Count > 0)
                        foreach (var match in workingRoot.Files)
                            match.ChildItems.Add(context.GetOrCreate(filePath));
                    else
                        model.ChildItems.Add(context.GetOrCreate(filePath));

                    processed++;
                }
            }
            progress?.Write(string.Format("Attached {0} headers/Makefiles...", processed), false, null);

        }
        catch (Exception ex)
        {
            progress?.Write("Failed to attach headers/Makefiles: " + ex.ToString(), false, null);
        }
    }


    /// <summary>
    /// Throws when the log holds no commands. Otherwise it builds a synthetic "vmlinux" node from
    /// every command outside "scripts/" and adds each graph node as a module, sorted by output path
    /// text.
    /// </summary>
    private ItemNode.KernelTreeItem DecodeKernelModel(string path, bool isCached, DebugContext context)
    {
        var graph = BuildGraph.ParseLog(isCached ? File.ReadLines(path) : GetLines(path), context, null);
        if (graph.Commands.Count == 0)
            throw new Exception("Kernel code model from " + path + " does not contain any non-module files");
        var report = new ItemNode.KernelTreeItem(new BuildGraph.BuildNode { Output = context.GetOrCreate("vmlinux"), Arguments = new string[0], Inputs = graph.Commands.Where(c => !c.Input.RelativePath.StartsWith("scripts/")).Select(c => new BuildGraph.BuildInput(c)).ToList() }, graph, ModuleFilePath, BuildContext.ExecutablePath);

        foreach (var m in graph.Nodes.Values.OrderBy(m => m.Output?.ToString() ?? ""))
            report.Modules.Add(new ItemNode.ModuleNode(m, report));
        return report;
    }
}
