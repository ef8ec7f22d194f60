/*
 * Builds and holds the context for one project configuration. It loads the project settings and
 * takes backend, build and debug subsystems from the project configuration. It wires them in order
 * into a remote session, a build-step host and a debug deployer. The constructor builds the
 * variable manager and lets the session connect and the build host prepare, rebuilding the
 * variables whenever either reports a change. It then expands and alias-resolves both host
 * settings, picks a toolchain, merges the source directory mappings and deploys through the
 * session. The other members read what the constructor set to resolve build directories, test
 * framework info, the toolchain kind and typed subsystem access.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System;
using System.Threading;
using VisualGDBProjectHelpers;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

internal partial class ProjectContext4 : ProjectInfo2
{
    /// <summary>
    /// Build-step host made by subsystemFactory from this context and the session; it supplies
    /// BuildKey and registers directory requests.
    /// </summary>
    protected readonly IBuildStepHost PathResolver;
    /// <summary>
    /// Taken from the Project section of the configuration; only used to create the session.
    /// </summary>
    protected readonly IBackendFactory backendFactory;
    protected readonly IRequestHandler subsystemFactory;
    /// <summary>
    /// Taken from the Debug section; creates the debug session kept in extras from the session and
    /// the build host.
    /// </summary>
    protected readonly IAddressResolver2 ProjectContext;
    /// <summary>
    /// The session's host settings after variable expansion and alias resolution, or null when the
    /// session reports none.
    /// </summary>
    public readonly ZalmeZa.Commands.RemoteHostSettings DefaultRemoteHost;
    /// <summary>
    /// The session's active host settings, expanded and resolved the same way;
    /// EffectiveHostSettings prefers it when valid.
    /// </summary>
    public readonly ZalmeZa.Commands.RemoteHostSettings AlternateRemoteHost;
    /// <summary>
    /// Set through the out parameter of BuildVariables, so it is replaced on every rebuild during
    /// construction.
    /// </summary>
    public readonly VariableManager CommandTransformer;
    /// <summary>
    /// The scope most recently returned by BeginScope; its Label takes over directory resolution
    /// for kind c.
    /// </summary>
    private OwnerScope activeScope;
    private bool isInitialized;
    protected readonly IProjectDeployer extras;
    public IProjectDeployer DebugDeployer { get { return extras; } }
    protected readonly IRemoteSession HostShortcuts;
    public readonly VisualGDBProjectHelpers.SourceDirMapping DirectoryMapping;
    public readonly VisualGDB.Backend.Subsystems.Settings.VisualGDBPropertySheet[] propertySheets;
    /// <summary>
    /// Completion handle of the output sink; stays null when no sink is given.
    /// </summary>
    public readonly System.Threading.EventWaitHandle CancellationSignal;
    private string cachedMakePath, cachedName, cachedLabel;
    private const string DefaultRemoteOutputPath = "/tmp/$(TargetFileName)";
    private string cachedKey;
    private static int assembliesLoaded;
    /// <summary>
    /// Found by default host, build key, kind and stage, with an external toolchain as fallback; it
    /// may remain null.
    /// </summary>
    public readonly VisualGDB.Backend.NewToolchainEngine.ManagedToolchain Toolchain2;

    /// <summary>
    /// Reads the session's settings directly, without the expansion and alias resolution applied to
    /// DefaultRemoteHost.
    /// </summary>
    public ZalmeZa.Commands.RemoteHostSettings BackendHostSettings
    {
        get
        {
            return this.HostShortcuts.HostSettings;
        }
    }
    /// <summary>
    /// A null name returns null and leaves activeScope as it was; otherwise the new scope replaces
    /// the previous one.
    /// </summary>
    public IDisposable BeginScope(string configurationName)
    {
        if (configurationName == null)
            return null;
        return activeScope = new OwnerScope(this, configurationName);
    }

    private TestFrameworkInfo Context;
    /// <summary>
    /// Wraps the kind and optional provider into a request and resolves it like ResolveRequest.
    /// </summary>
    public string ResolveVariable(BuildTargetKind setting, IOutputProvider provider = null)
    {
        return ResolveRequest(new BuildDirectoryOption(setting, provider));
    }
    /// <summary>
    /// For kind c with an active scope label, that label is returned as is, without registration or
    /// transformation. Otherwise the build host registers the request, and only then is its
    /// directory read and expanded through the variable manager.
    /// </summary>
    public string ResolveRequest(BuildDirectoryOption request)
    {
        if (request.Owner == BuildTargetKind.c)
        {
            string scopedValue = activeScope?.Label;
            if (scopedValue != null)
                return scopedValue;
        }
        this.PathResolver.Register(request);
        string directory = request.GetDirectory();
        return CommandTransformer.Transform(directory);
    }
    /// <summary>
    /// Falls back to DefaultRemoteHost, which may itself be null, when the alternate host fails
    /// IsValid.
    /// </summary>
    public ZalmeZa.Commands.RemoteHostSettings EffectiveHostSettings
    {
        get
        {
            if (ZalmeZa.Commands.RemoteHostSettings.IsValid(AlternateRemoteHost))
                return AlternateRemoteHost;
            return DefaultRemoteHost;
        }
    }
    /// <summary>
    /// Tries three sources in turn. First an explicit framework reference in targetInfo, then the
    /// project's test framework ID or a pending descriptor, then the session as a BSP build
    /// context. Returns null when a definition cannot be loaded.
    /// </summary>
    public TestFrameworkInfo ResolveUnitTestInfo(VisualGDB.TestEngine.TestFrameworkDefinition framework, VisualGDB.Backend.Subsystems.UnitTestTargetInfo targetInfo = null)
    {
        VisualGDB.Backend.Subsystems.TestFrameworkReference reference = targetInfo?.TestFramework;
        if (reference != null)
        {
            string errorText;
            // The load error text is not used; only a null definition is acted on.
            var explicitInfo = new TestFrameworkInfo() { Definition = HostHelpers.LoadTestFramework(reference.ID, out errorText) };
            if (explicitInfo.Definition == null)
                return null;
            explicitInfo.Variables = VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(reference.Configuration);
            explicitInfo.Platform = TestFrameworkInfo.CreateTestPlatform(explicitInfo.Definition, this.ToolchainKind);
            return explicitInfo;
        }

        // A holder exists only when this is a ProjectContext3 whose pending settings carry a
        // ToolchainDescriptorHolder payload.
        ToolchainDescriptorHolder holder = (this as ProjectContext3)?.PendingSettings?.Payload as ToolchainDescriptorHolder;
        if (CommonSettings?.TestFrameworkID != null || holder?.Descriptor != null)
        {
            TestFrameworkInfo info = new TestFrameworkInfo() { ProjectFolder = CommonSettings?.TestFrameworkSubdirectory };
            // A passed-in framework wins over loading by ID. The descriptor name is used when a
            // descriptor exists; otherwise d1's TestFrameworkID is used. The framework's folder is
            // kept in Subproject.
            info.Definition = framework ?? HostHelpers.LoadTestFramework(holder?.Descriptor == null ? CommonSettings.TestFrameworkID : holder.Descriptor.Name, out info.Subproject);
            if (info.Definition == null)
                return null;
            // Without a descriptor, variables come from the serialized project settings; with one,
            // from the descriptor's properties.
            if (holder?.Descriptor == null)
                info.Variables = VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(CommonSettings.TestFrameworkSettings);
            else
                info.Variables = holder.Descriptor.Properties;
            info.Platform = TestFrameworkInfo.CreateTestPlatform(info.Definition, this.ToolchainKind);
            return info;
        }

        // Last resort when neither a reference nor settings name a framework; sessions that are
        // not BSP contexts yield null.
        IBspBuildContext bspContext = HostShortcuts as IBspBuildContext;
        if (bspContext == null)
            return null;
        return bspContext.CreateTestHost(this, (this as ProjectContext3)?.PendingSettings?.Model, framework);
    }

    /// <summary>
    /// Options are flags. For example, Debug|Custom skips the editing info and returns a
    /// ProjectContext3, while None builds both and returns a plain ProjectContext4. Release only
    /// changes how the settings file is loaded.
    /// </summary>
    public static ProjectContext4 Create(IProjectConfiguration configuration, VisualGDB.ProjectSettingsFileInfo settingsFile, BuildConfigurations options = BuildConfigurations.None)
    {
        VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing editingInfo = null;
        // Property-editing info is created unless Custom is set. Debug yields the ProjectContext3
        // form, which takes no connection factory.
        if ((options & BuildConfigurations.Custom) == 0)
            editingInfo = ProjectInfoFactory.CreatePropertyEditingInfo(configuration, false);
        VisualGDB.VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettingsInternal(settingsFile, (options & BuildConfigurations.Release) != 0);
        if ((options & BuildConfigurations.Debug) != 0)
            return new ProjectContext3(settings, null, editingInfo, false, null, DeploymentStage.c, null);
        return new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ConstructionFlags.None, DeploymentStage.c, editingInfo);
    }

    /// <summary>
    /// Uses the settings file the configuration returns for a null argument.
    /// </summary>
    public static ProjectContext4 CreateForProject(IProjectConfiguration configuration, BuildConfigurations options = BuildConfigurations.None) =>
        Create(configuration, configuration.GetSettingsFile(null), options);

    /// <summary>
    /// Order matters here: the build host needs the session, and the debug deployer needs both.
    /// </summary>
    public ProjectContext4(VisualGDB.VisualGDBProjectSettings2 settings, ConnectionFactory connectionFactory, IBuildOutputSink outputSink, ConstructionFlags flags, DeploymentStage stage, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding projectInfo, VisualGDB.AlternateDebuggerSetup alternateDebugger = null) : base(settings, connectionFactory, outputSink, projectInfo, (flags & ConstructionFlags.Removed) != 0, alternateDebugger)
    {
        if (outputSink != null)
            CancellationSignal = outputSink.GetCompletionHandle();

        backendFactory = SettingsSerializers.GetSubsystem<IBackendFactory>(base.ProjectConfiguration.Project, false);
        subsystemFactory = SettingsSerializers.GetSubsystem<IRequestHandler>(base.ProjectConfiguration.Build, false);
        ProjectContext = SettingsSerializers.GetSubsystem<IAddressResolver2>(base.ProjectConfiguration.Debug, false);
        HostShortcuts = this.backendFactory.CreateSession(this, stage);
        PathResolver = this.subsystemFactory.Resolve(this, HostShortcuts);
        extras = ProjectContext.CreateDebugSession(this, HostShortcuts, PathResolver);

        // Variables are built before Connect because connecting may alter session state; a
        // reported change forces a rebuild.
        BuildVariableResolver variables = BuildVariables(out CommandTransformer, alternateDebugger);
        bool changed = false;
        // The Added flag is forwarded to Connect.
        HostShortcuts.Connect(variables, (flags & ConstructionFlags.Added) != 0, out changed);
        if (changed)
            variables = BuildVariables(out CommandTransformer, alternateDebugger);
        // Extra project variables are applied onto whichever variable manager is current at this
        // point.
        if (projectInfo?.ExtraProjectVariables?.Entries != null)
        {
            foreach (VisualGDBProjectHelpers.PropertyDictionary.KeyValue entry in projectInfo.ExtraProjectVariables.Entries)
                this.CommandTransformer.SetValue(entry.Key, entry.Value);
        }

        if ((flags & ConstructionFlags.Modified) != 0)
        {
            // label stays null unless the debug deployer is a read-only editable setting, in which
            // case a missing label becomes an empty string.
            string label = null;
            IEditableSetting editable = this.extras as IEditableSetting;
            if (editable != null && editable.IsReadOnly)
            {
                label = editable.Label;
                if (label == null)
                    label = "";
            }
            // The build host receives the label by reference, so it can replace it.
            this.PathResolver.Prepare(this.CommandTransformer, this.DirectoryMapping, this.BuildInfo, ref label, out changed);
            // On change, the label is written back only to a read-only editable deployer and only
            // if non-null; then variables are rebuilt and the settings saved.
            if (changed)
            {
                if (editable != null)
                    if (editable.IsReadOnly)
                        if (label != null)
                            editable.Label = label;
                variables = BuildVariables(out CommandTransformer, alternateDebugger);
                ProjectSettings2.TrySave();
            }
        }
        (HostShortcuts as IPostInitializable)?.ExportBuildVariables(variables);
        (this.PathResolver as IPostInitializable)?.ExportBuildVariables(variables);
        (extras as IPostInitializable)?.ExportBuildVariables(variables);

        // Taken before the toolchain lookup, which uses the resolved default host.
        this.DefaultRemoteHost = HostShortcuts.HostSettings;
        if (this.DefaultRemoteHost != null)
        {
            // Host settings are first expanded through the variable manager and then have their
            // alias resolved by the connection factory (without asking the user; OpenTarget
            // resolves a remaining alias again). The same two steps are applied to both the
            // default and the active host.
            this.DefaultRemoteHost = CommandTransformer.p(this.DefaultRemoteHost);
            this.DefaultRemoteHost = connectionFactory?.ResolveAlias(this.DefaultRemoteHost, false) ?? this.DefaultRemoteHost;
        }
        AlternateRemoteHost = HostShortcuts.ActiveHostSettings;
        if (AlternateRemoteHost != null)
        {
            AlternateRemoteHost = CommandTransformer.p(AlternateRemoteHost);
            AlternateRemoteHost = connectionFactory?.ResolveAlias(AlternateRemoteHost, false) ?? AlternateRemoteHost;
        }

        // A null result triggers the external toolchain fallback below.
        Toolchain2 = HostHelpers.BspManager.ToolchainProviders.Find(DefaultRemoteHost, BuildKey, ToolchainKind, stage);
        if (Toolchain2 == null)
        {
            // The fallback applies only when external embedded info gives both a binary directory
            // and a prefix.
            if (BuildInfo?.ProjectSpecificInfo is VisualGDB.Backend.Subsystems.ExternalEmbeddedSpecificIDEInfo externalInfo && externalInfo.ToolchainBinaryDir != null &&
                 externalInfo.ToolchainPrefix != null)
            {
                LoadedToolchain toolchain = HostHelpers.BspManager.ToolchainProviders.GetExternalToolchain(externalInfo);
                if (toolchain != null)
                    Toolchain2 = new ManagedToolchain(toolchain);
            }
        }

        // The hosts are passed to the variable manager only after both are final, after expansion
        // and alias resolution.
        this.CommandTransformer.SetHosts(this.DefaultRemoteHost, this.AlternateRemoteHost);

        //Allows us to support specific cases when the Linux software is executing under Cygwin/MSys and we are compiling it for a completely different platform that needs the MinGW paths
        if (base.ProjectConfiguration.Project.CustomSourceDirectories?.PathStyle == VisualGDBProjectHelpers.GDBPathStyle.CygwinCygdrive)
        {
            // Path style is switched only for this exact toolchain ID and only when its own
            // mapping uses single-letter MinGW folders.
            if (Toolchain2?.ComputedToolchain?.UniqueID == "com.visualgdb.xtensa-esp32-elf")
            {
                if (Toolchain2?.ComputedToolchain?.SourceDirMapping?.PathStyle == VisualGDBProjectHelpers.GDBPathStyle.MinGWSingleLetterFolder)
                    base.ProjectConfiguration.Project.CustomSourceDirectories.PathStyle = VisualGDBProjectHelpers.GDBPathStyle.MinGWSingleLetterFolder;
            }
        }
        // Project custom mappings, or an empty mapping, are combined with the toolchain's mapping
        // as the base; a null toolchain passes a null base.
        DirectoryMapping = (base.ProjectConfiguration.Project.CustomSourceDirectories ?? new VisualGDBProjectHelpers.SourceDirMapping()).CombineWithBase(Toolchain2?.ComputedToolchain?.SourceDirMapping);

        // The host property sheet is looked up only for a non-empty host name; otherwise
        // propertySheets stays null and Deploy receives null.
        VisualGDB.Backend.Subsystems.Settings.VisualGDBPropertySheet hostSheet = string.IsNullOrEmpty(DefaultRemoteHost?.HostName) ? null : PropertySheetStorage.LoadPropertySheet(HostFormatter.GetIdentity(DefaultRemoteHost));
        if (hostSheet != null)
            propertySheets = new VisualGDB.Backend.Subsystems.Settings.VisualGDBPropertySheet[1] { hostSheet };
        // Deployment follows the final mapping and sheets, since both are passed in.
        HostShortcuts.Deploy(DefaultRemoteHost, CommandTransformer, DirectoryMapping, propertySheets);
        extras.MapSourceDirectory(DirectoryMapping);
        // The pre-sync, pre-build and post-build action lists each add transfer mappings.
        if (this.ProjectSettings2.CustomBuild != null)
        {
            AddTransferMappings(this.ProjectSettings2.CustomBuild.PreSyncActions);
            AddTransferMappings(this.ProjectSettings2.CustomBuild.PreBuildActions);
            AddTransferMappings(this.ProjectSettings2.CustomBuild.PostBuildActions);
        }
        // Cached mappings are skipped for invalid hosts and for the Linux subsystem transport.
        if (RemoteHostSettings.IsValid(this.DefaultRemoteHost) && this.DefaultRemoteHost.Transport != TransportType.LinuxSubsystem)
            new BuildHelpers().AddCachedMappings(this.DefaultRemoteHost, this.DirectoryMapping);
        isInitialized = false;
        (outputSink as IProjectBuildSink)?.Apply(this);
    }
    /// <summary>
    /// Comes from the build host, not the session.
    /// </summary>
    public BSPEngine.ToolchainKey BuildKey
    {
        get
        {
            return this.PathResolver.ToolchainKey;
        }
    }
    /// <summary>
    /// Returns null on a type mismatch unless throwIfMismatch is set; the message names the actual
    /// host type.
    /// </summary>
    public _Type GetBuildSubsystemAs<_Type>(bool throwIfMismatch = false) where _Type : class, IBuildStepHost
    {
        _Type subsystem = PathResolver as _Type;
        if (subsystem == null)
        {
            if (throwIfMismatch)
                throw new Exception("Unexpected build subsystem: expected " + typeof(_Type).Name + ", got " + PathResolver?.GetType()?.Name);
        }
        return subsystem;
    }
    /// <summary>
    /// A plain cast that returns null on mismatch and never throws.
    /// </summary>
    public _Type GetBackendAs<_Type>() where _Type : class, IRemoteSession
    {
        return this.HostShortcuts as _Type;
    }


    /// <summary>
    /// Session types are checked in a fixed order, with Unknown for anything else.
    /// </summary>
    public BSPEngine.ToolchainType ToolchainKind
    {
        get
        {
            if (this.HostShortcuts is WindowsProjectSubsystem)
                return BSPEngine.ToolchainType.Windows;
            if (this.HostShortcuts is AndroidProjectSubsystem)
            {
                // An Android session counts as a tool build only when an NDK build host finds an
                // executable module; otherwise it is an app build.
                AndroidNDKBuildSubsystem ndkSubsystem = PathResolver as AndroidNDKBuildSubsystem;
                if (ndkSubsystem != null)
                {
                    string executableModule = ndkSubsystem.FindExecutableModule(this);
                    if (executableModule != null)
                        return BSPEngine.ToolchainType.AndroidTool;
                }
                return BSPEngine.ToolchainType.AndroidApp;
            }
            if (this.HostShortcuts is LinuxProjectSubsystem)
                return BSPEngine.ToolchainType.Linux;
            if (this.HostShortcuts is EmbeddedProjectSubsystem)
                return BSPEngine.ToolchainType.Embedded;
            return BSPEngine.ToolchainType.Unknown;
        }
    }
}
