/*
 * Sets up kernel debugging for a Linux kernel project. It first checks that both the project and
 * its build subsystem are kernel-aware. It then builds the source path mapper and the debug
 * session controller from the kernel release that the build subsystem reports. A
 * KernelReleaseStore opened on the project's build host in the constructor is shared by both steps
 * and released in Dispose, so CreateSourceMapper and CreateDebugSession must be called before
 * Dispose. It also supplies the GDB command from the debug settings and registers the GDB and
 * kernel property pages.
 */
using ZalmeZa.Commands;
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Threading;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Core;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.GUI.LinuxKernel.PropertyPages;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDBJson;
using VisualGDBProjectHelpers;
using VisualGDB.Utils;
using VisualKernelCommon;
using static VisualGDB.LinuxKernel.Core.DebugHelperProvider;

internal class KernelBuildInfo : IProjectDeployer, IResourceHolder, IDisposable
{
    private LinuxKernelDebugSubsystemSettings linuxKernelDebugSubsystemSettings;
    private LinuxKernelProjectSubsystem project;
    /// <summary>
    /// The build subsystem, held as an EmbeddedReleaseInfo; it answers the kernel release and
    /// kernel source location queries.
    /// </summary>
    private EmbeddedReleaseInfo makefile;
    /// <summary>
    /// Release store on the build host, created once in the constructor and owned here. It is
    /// passed to every release lookup and handed on to the debug session controller.
    /// </summary>
    private KernelReleaseStore AccessorParameter;

    public void MapSourceDirectory(VisualGDBProjectHelpers.SourceDirMapping a)
    {
    }

    /// <summary>
    /// Throws at once when the session object is not a LinuxKernelProjectSubsystem or the build
    /// step host is not an EmbeddedReleaseInfo. After that, the other methods use both fields
    /// without null checks.
    /// </summary>
    public KernelBuildInfo(ProjectInfo2 package, LinuxKernelDebugSubsystemSettings linuxKernelDebugSubsystemSettings, IRemoteSession backendOptions, IBuildStepHost makefile)
    {
        this.project = (backendOptions as LinuxKernelProjectSubsystem);
        if (this.project == null)
            throw new Exception("Linux kernel debugger can only be used with Linux kernel projects");
        this.makefile = makefile as EmbeddedReleaseInfo;
        if (this.makefile == null)
            throw new Exception("Linux kernel debugger can only be used with Linux kernel-based build subsystems");
        this.linuxKernelDebugSubsystemSettings = linuxKernelDebugSubsystemSettings;
        this.AccessorParameter = new KernelReleaseStore(this.project.BuildHost);
    }

    /// <summary>
    /// The source info fields are reused in other roles. Host, UserName, Port and UseTls become the
    /// mapper's build path, remote source directory, packed release path and packed-kernel flag,
    /// which is how QuickDebugKernelBuildSubsystem fills them. Host and UserName go through
    /// variable expansion first.
    /// </summary>
    public SourcePathMapper CreateSourceMapper(VariableManager a)
    {
        var build = makefile.GetKernelSourceInfo(this.AccessorParameter);
        var url = project.IsDisposed ? project.BuildHost.GetURLQualifier("vkrnl") : null;

        try
        {

            // With no URL qualifier yet and unpacked releases, it searches the open projects for
            // one whose output path ends in vkrnlrelease (ignoring case) and whose
            // KernelProjectFactory report names the same build machine. The first match switches
            // to the vkrnl qualifier. Any exception in this search is only logged, and the mapper
            // is still built, possibly without a qualifier.
            if (url == null && !AccessorParameter.UsesPackedReleases && HostHelpers.AppServices.IsStepIntoReleaseSupported && HostHelpers.AppServices.ProjectRegistry != null)
            {
                foreach (var subproject in HostHelpers.AppServices.ProjectRegistry.ProjectCollection.GetProjects(false))
                {
                    if (subproject.OutputPath.EndsWith("vkrnlrelease", StringComparison.InvariantCultureIgnoreCase))
                    {
                        KernelProjectFactory factory = (subproject.GetReport() as KernelProjectFactory);
                        if (factory != null && RemoteHostSettings.AreEqual(factory.Configuration.BuildMachine, project.BuildHost))
                        {
                            url = project.BuildHost.GetURLQualifier("vkrnl");
                            break;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Logger3.LogException(ex, "failed to compute direct source path prefix");
        }

        return new KernelSourcePathMapper(a.ExpandVariables(build.Host), a.ExpandVariables(build.UserName), url, build.Port, build.UseTls);
    }

    public ISessionController CreateDebugSession(ProjectContext4 sessionOptions, VisualGDB.GDBSessionLaunchOptions launcher)
    {
        // When the feature flag is off, the user sees an error and the launch ends with
        // OperationCanceledException.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Auditor, false))
        {
            MessageDialogs.ShowError("Your edition of VisualKernel does not support Linux projects.");
            throw new OperationCanceledException();
        }

        var release = makefile.GetKernelRelease(this.AccessorParameter, sessionOptions, this.GdbCommand);
        // Without a release, debugging goes on only if the machine is not hanging, the debug
        // helper is enabled and the build subsystem is a LinuxKernelModuleBuilder. The release is
        // then a bare KernelRelease whose ELF platform comes from the machine field of the header
        // of the file returned by ReadModuleNameFilePath.
        if (release == null)
        {
            if (linuxKernelDebugSubsystemSettings.SessionSettings.DebugHangingMachine)
                throw new Exception("Debugging a hanging remote machine requires a valid kernel symbol file.");

            if (!linuxKernelDebugSubsystemSettings.SessionSettings.EnableDebugHelper)
                throw new Exception("Debugging a Linux kernel without kernel symbols requires building a helper module for enumerating modules. Please enable the module via VisualKernel project properties.");

            string path = (makefile as LinuxKernelModuleBuilder ?? throw new Exception("The current project is not a kernel module and no kernel symbols are available.")).ReadModuleNameFilePath();
            release = new KernelRelease();
            using (var vmlinux = new ObjectFile(path, (ObjectFile.LoadOptions)null, (NamedAddress[])null))
                release.ELFPlatformID = vmlinux.Header.Machine;
        }

        return new LoadedMethodsProvider(sessionOptions, linuxKernelDebugSubsystemSettings, launcher, this.project, this.makefile, this.AccessorParameter, release);
    }

    public string GdbCommand
    {
        get
        {
            // Null when no command template is set.
            if (linuxKernelDebugSubsystemSettings.GDBCommandTemplate != null)
                return linuxKernelDebugSubsystemSettings.GDBCommandTemplate.Command;
            return null;
        }
    }

    public void Dispose()
    {
        if (this.AccessorParameter != null)
            this.AccessorParameter.Dispose();
    }

    public string InfoText
    {
        get { return "/vmlinux"; }
    }

    public string ExtraInfo
    {
        get { return null; }
    }

    public void Apply(IDataSink a)
    {
        // The GDB pages are registered before the two kernel-specific pages.
        SubsystemRegistrar.RegisterGdbPages(a);
        a.Add(new LinuxKernelDebugSettingsPage.Stub());
        a.Add(new LinuxKernelTracingSettingsPage.Stub());
    }

    public ProjectSettingsContext CreateSettingsPage(ProjectContext3 backend, IBuildContext2 DebugSessionLaunchOptions, IToolchainConfigurator launcher, object additionalData)
    {
        return null;
    }
}
