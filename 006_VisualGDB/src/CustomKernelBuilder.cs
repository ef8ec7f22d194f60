/*
 * Builds custom Linux kernels with GNU Make by turning user settings and a Linux kernel project
 * session into build steps. The constructor fixes the settings and the project subsystem, and
 * every later call reads both of them. GetEnvironment returns a KernelBuildRunner, which calls
 * back into CreateBuildCommand and CreateMakeCommand to get its make command lines.
 * GetKernelRelease finds the built vmlinux and reads its release properties, keeping the in-tree
 * module list in an XML cache in the build directory. GetKernelArchitecture supplies the ELF
 * machine ID that ResolveStep passes to source indexing.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System;
using System.IO;
using System.Linq;
using VisualGDB.Backend.Subsystems;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBProjectHelpers;

/// <summary>
/// Build host for one kernel project; it owns no resources, so Dispose and Finish do nothing.
/// </summary>
internal class CustomKernelBuilder : EmbeddedReleaseInfo, IStepHost, IBuildStepHost, IResourceHolder, IDisposable, IStepHostWithFlag
{
    public const string KernelSourceProbeFile = "kernel/sysctl.c";

    private CustomLinuxKernelBuildSubsystemSettings m_Settings;
    private LinuxKernelProjectSubsystem m_ProjectSubsystem;

    /// <summary>
    /// File name of the InTreeModuleCache, stored under context.BuildDirectory; GetKernelRelease
    /// reuses its module list to avoid rescanning the whole source tree.
    /// </summary>
    private const string kKnownModuleSettings = @"KnownKernelModules.xml";

    /// <summary>
    /// Returns the existing KernelJalsaVio.txt without rescanning. Delete that file to force a new
    /// index. Returns null if the background indexing task produces no result.
    /// </summary>
    public string ResolveStep(ProjectContext4 context, bool silentMode, out string failureDetails)
    {
        failureDetails = null;
        IFileStore fileStore = new FileSystem();
        // Fixed index file in the project directory; once it is written, later calls stop at the
        // existence check below.
        string output = fileStore.JoinPath(context.ProjectDirectory, "KernelJalsaVio.txt");

        if (fileStore.Exists(output))
            return output;

        // Architecture comes from the project's vmlinux header if present, otherwise from uname on
        // the alternate host.
        int architecture = GetKernelArchitecture(context.ProjectDirectory, context.AlternateHostContext);

        var result = HostHelpers.AppServices.ExecuteSafe<JalsaVioIndex.ScanResult>(
            task => KernelReleaseStore.IndexSources(architecture, task, new ScanOptions(fileStore, context.ProjectDirectory)),
            "Indexing kernel sources...", 0, new string[] { "Indexing kernel sources" });

        if (result == null)
            return null;

        // Written only after a successful scan, so a cancelled or failed scan leaves no file and
        // the next call tries again.
        File.WriteAllText(output, result.ToSenseFile());
        return output;
    }

    public bool IsEnabled => true;

    internal CustomLinuxKernelBuildSubsystemSettings Settings => m_Settings;

    public CustomKernelBuilder(CustomLinuxKernelBuildSubsystemSettings settings, IRemoteSession session)
    {
        m_Settings = settings;
        // The as-cast yields null for any other session type, so construction fails at once and
        // the methods can use m_ProjectSubsystem without null checks.
        m_ProjectSubsystem = session as LinuxKernelProjectSubsystem;
        if (m_ProjectSubsystem == null)
            throw new Exception("Building Linux kernels requires Linux Kernel project subsystem");
    }

    public BuildRunner GetEnvironment(ProjectContext4 context)
    {
        // The runner gets this builder so that its build, install and clean commands all go
        // through the same make settings.
        return new KernelBuildRunner(context, m_Settings, this, m_ProjectSubsystem);
    }

    public void Apply(IDataSink propertyPages)
    {
        propertyPages.Add(new VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel.Stub());
    }

    public string OutputDirectory => "$(SourceDir)";

    public string ComputeCommand(IRemoteSession session, VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo)
    {
        // Returned with variables unexpanded; it resolves once the build variables are known.
        return "$(BuildDir)/vmlinux";
    }

    public BSPEngine.ToolchainKey ToolchainKey => default(BSPEngine.ToolchainKey);

    public void Prepare(VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo, ref string location, out bool skipBuild)
    {
        skipBuild = false;
    }

    public void Register(BuildDirectoryOption option)
    {
        option.SetDirectoryOverride("$(BuildDir)", false);
    }

    public void Finish(IBuildMessageSource messageSource, ProjectContext4 context)
    {
    }

    public void Dispose()
    {
    }

    public LinuxKernelCrossCompilationSettings CrossCompilationSettings => m_Settings.CrossCompilationSettings;

    public KernelRelease GetKernelRelease(KernelReleaseStore store, ProjectContext4 context, string localSourceDir)
    {
        // Expanded once, so the release lookup and the returned KernelRelease both use the same
        // concrete path.
        string kernelBinary = context.CommandTransformer.ExpandVariables(KernelBinaryPath);

        string cacheFile = Path.Combine(context.BuildDirectory, kKnownModuleSettings);
        string indexedSourceDir = null;
        InTreeKernelModule[] tempAlreadyIndexed = null;

        if (File.Exists(cacheFile))
        {
            try
            {
                var cache = XmlTools.LoadObject<InTreeModuleCache>(cacheFile);
                // A cache with an empty or missing module list is ignored, so an empty list saved
                // below never stops a rescan.
                if (cache != null && cache.IndexedModules?.Length > 0)
                {
                    // The cache holds only when the build host matches: both are null, or the
                    // stored host equals the current one.
                    if ((cache.GDBMachine == null && m_ProjectSubsystem.BuildHost == null) || (cache.GDBMachine != null && cache.GDBMachine.Equals(m_ProjectSubsystem.BuildHost)))
                    {
                        // The kernel location must match too, so switching the project to another
                        // source tree discards the cache.
                        if (cache.KernelLocation == m_ProjectSubsystem.ProjectPath)
                            tempAlreadyIndexed = cache.IndexedModules;
                    }
                }
            }
            catch
            {
            }
        }

        //Do not scan complete sources directory if we can find in-tree modules already.
        if (tempAlreadyIndexed == null)
            indexedSourceDir = context.ProjectDirectory;

        // With a valid cache, indexedSourceDir stays null and FindMatchingRelease does not scan
        // the project directory.
        try
        {
            var release = store.FindMatchingRelease(kernelBinary, indexedSourceDir, localSourceDir, null);

            if (release == null)
                throw new Exception(@"Cannot detect properties of the built kernel");

            if (tempAlreadyIndexed == null)
            {
                // With no module list from the release, an empty array is stored so that later
                // code never sees null here.
                tempAlreadyIndexed = release.IndexedModulesRelativeToKernel == null ? new InTreeKernelModule[0] :
                    release.IndexedModulesRelativeToKernel.ToArray();

                try
                {
                    var cache = new InTreeModuleCache
                    {
                        GDBMachine = m_ProjectSubsystem.BuildHost,
                        KernelLocation = m_ProjectSubsystem.ProjectPath,
                        IndexedModules = tempAlreadyIndexed,
                    };
                    // Creates the build directory, which may not exist before the first build; any
                    // failure to save the cache is ignored, since it only speeds up later calls.
                    Directory.CreateDirectory(context.BuildDirectory);
                    XmlTools.SaveObject(cache, cacheFile);
                }
                catch
                {
                }
            }

            return new KernelRelease
            {
                Version = release.Version,
                ELFPlatformID = release.ELFPlatformID,
                BuildSourceDirectory = m_ProjectSubsystem.ProjectPath,
                LocalSourceDirectory = m_ProjectSubsystem.ProjectName,
                KernelBinary = kernelBinary,
                IndexedModules = tempAlreadyIndexed,
                RelatedEmbeddedDistroID = m_Settings.EmbeddedDistroID
            };
        }
        catch (Exception ex)
        {
            // On failure the returned release has no Version or ELFPlatformID but keeps the paths
            // and any module list already found, so callers still get an object.
            Logger.Logger3.LogException(ex, "failed to detect custom Linux Kernel Project Properties");
            return new KernelRelease
            {
                BuildSourceDirectory = m_ProjectSubsystem.ProjectPath,
                LocalSourceDirectory = m_ProjectSubsystem.ProjectName,
                KernelBinary = kernelBinary,
                IndexedModules = tempAlreadyIndexed,
                RelatedEmbeddedDistroID = m_Settings.EmbeddedDistroID
            };
        }
    }

    public string KernelBinaryPath
    {
        get
        {
            // Remote build host paths are joined with '/', while a local project uses Path.Combine
            // on ProjectName.
            if (m_ProjectSubsystem.HasBuildHost)
                return m_ProjectSubsystem.ProjectPath + "/vmlinux";
            return Path.Combine(m_ProjectSubsystem.ProjectName, "vmlinux");
        }
    }

    public string BuildSourceDirectory => m_ProjectSubsystem.ProjectPath;

    public bool IsReadOnly => true;

    public ConnectionInfo GetKernelSourceInfo(KernelReleaseStore store)
    {
        // Maps ProjectPath to Host and ProjectName to UserName; UseTls is true while the subsystem
        // is not disposed.
        return new ConnectionInfo
        {
            Host = m_ProjectSubsystem.ProjectPath,
            UserName = m_ProjectSubsystem.ProjectName,
            UseTls = !m_ProjectSubsystem.IsDisposed
        };
    }

    public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state)
    {
        return new KernelToolchainConfigurator(context);
    }

    /// <summary>
    /// Returns an ELF e_machine value, or 0 when neither the local vmlinux nor the machine's uname
    /// result can be matched.
    /// </summary>
    public static int GetKernelArchitecture(string directory, TargetController machine)
    {
        string kernelPath = Path.Combine(directory, "vmlinux");
        if (File.Exists(kernelPath))
        {
            try
            {
                // Reads only the first 256 bytes, which is enough for the fixed-size ELF header.
                byte[] header = new LocalTarget().ExportBytes(kernelPath, 256);
                // Checks the ELF magic, then reads the 16-bit e_machine field at byte offset 18;
                // read errors fall through to the uname path.
                if (header != null && header[0] == 0x7F && header[1] == 'E' && header[2] == 'L' && header[3] == 'F')
                    return BitConverter.ToUInt16(header, 18);
            }
            catch
            {
            }
        }

        // 'uname -m' prints the machine name, which KernelToolsLocator maps to a platform and its
        // ELF machine ID.
        string machineName = machine.ExecuteFirstLine("uname", "-m", null, null, -1, true);
        if (machineName == null)
            return 0;

        KernelToolPlatform platform = KernelToolsLocator.Instance.FindPlatformByMachineName(machineName);
        if (platform == null)
            return 0;

        return platform.ELFMachineID;
    }

    public CommandLineAction CreateMakeCommand()
    {
        return new CommandLineAction
        {
            Command = m_Settings.MakeExecutable,
            Arguments = m_Settings.AdditionalMakeArgs,
            Environment = m_Settings.MakeEnvironment,
            WorkingDirectory = m_ProjectSubsystem.ProjectPath
        };
    }

    public static int GetCpuCount(TargetController machine)
    {
        try
        {
            // For an output of "8\n" this returns 8; a null result makes int.Parse throw, which is
            // caught, so callers get 0 and treat it as unknown.
            return int.Parse(machine.ExecuteFirstLine("nproc", "--all", null, null, -1, true)?.Trim());
        }
        catch
        {
            return 0;
        }
    }

    public CommandLineAction CreateBuildCommand(KernelBuildCommandArguments arguments)
    {
        // A non-empty custom Build or Clean command replaces the whole generated line, including
        // verbosity, -j and cross-compile options.
        if (!arguments.SkipCustomOverrides && m_Settings.CommandOverrides != null)
        {
            var cmd = arguments.Clean ? m_Settings.CommandOverrides.Clean : m_Settings.CommandOverrides.Build;
            if (!string.IsNullOrEmpty(cmd?.Command))
                return cmd;
        }

        var result = CreateMakeCommand();
        // An explicit VerboseMake on the arguments wins over the VerboseBuild setting.
        if (arguments.VerboseMake ?? m_Settings.VerboseBuild)
            result.AppendArguments("V=1");

        if (!arguments.SkipParallel)
        {
            // A job count of zero or less falls back to nproc; with ParallelJobCount 0 and nproc
            // giving 8 this appends -j8, while 1 or a failed probe adds no -j.
            int jobs = m_Settings.ParallelJobCount;
            if (jobs <= 0 && arguments.Context != null)
                jobs = GetCpuCount(arguments.Context.DefaultHostContext);

            if (jobs > 1)
                result.AppendArguments($"-j{jobs}");
        }

        // Cross-compile options are appended to the raw argument string and may also change the
        // environment passed by ref.
        result.Arguments += LinuxKernelModuleBuilder.BuildCrossCompileArguments(m_Settings.CrossCompilationSettings, ref result.Environment);

        // "clean" goes last, after every option, so it is the make target.
        if (arguments.Clean)
            result.AppendArguments("clean");

        return result;
    }

    public string EmbeddedDistroId => m_Settings.EmbeddedDistroID;
}
