/// <summary>
/// Builds a VisualGDBProjectSettings2 for one named configuration from the wizard results stored in
/// its public fields. CreateProjectSettings reads TargetSettings and SourceDispositionSettings, so
/// both must be assigned before it is called. It chooses a source path mapping, builds the project
/// and remote debug sections, and attaches the caller's build settings as given.
/// </summary>
internal class ProjectSettingsBuilder {
    public VisualGDB.WPF.Wizards.Common.NewConfigurationSummary ConfigurationSummary;
    public VisualGDB.Wizard.Linux.LinuxTargetSettings TargetSettings;
    public string OutputName;
    public VisualGDB.Wizard.Linux.LinuxSourceDispositionSettings SourceDispositionSettings;
    public VisualGDB.Wizard.Linux.LinuxWizardCompletionResult CompletionResult;
    /// <summary>
    /// Always returns null.
    /// </summary>
    public string OptionalLabel {
        get {
            return null;
        }
    }
    internal VisualGDB.VisualGDBProjectSettings2 CreateProjectSettings(GalleRio.IVCConfiguration configuration, string configurationName, VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase buildSettings) {
        // The toolchain is needed later to build the GDB launch settings, so a missing toolchain
        // is rejected here, before any settings object is built.
        if (TargetSettings.Toolchain == null) {
            throw new System.Exception("Toolchain not defined");
        }
        VisualGDB.VisualGDBProjectSettings2 settings = new VisualGDB.VisualGDBProjectSettings2();
        VisualGDBProjectHelpers.SourceDirMapping sourceMapping;
        // A remote build uses RemoteUnix paths. A Windows build uses the toolchain's own mapping
        // if it has one, otherwise MinGW-style Unix slashes.
        if (!TargetSettings.BuildOnWindows) {
            sourceMapping = new VisualGDBProjectHelpers.SourceDirMapping(){PathStyle = VisualGDBProjectHelpers.GDBPathStyle.RemoteUnix};
        }
        else if (TargetSettings.Toolchain != null && TargetSettings.Toolchain.SourceDirMapping != null) {
            sourceMapping = TargetSettings.Toolchain.SourceDirMapping;
        } else {
            sourceMapping = new VisualGDBProjectHelpers.SourceDirMapping(){PathStyle = VisualGDBProjectHelpers.GDBPathStyle.MinGWUnixSlash};
        }
        // When building on Windows, BuildHost is left null, so no build host is recorded.
        VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings projectSettings = new VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings(){CustomSourceDirectories = sourceMapping, BuildHost = TargetSettings.BuildOnWindows ? null : TargetSettings.BuildHost, DeploymentHost = TargetSettings.DeployHost, MainSourceTransferCommand = this.SourceDispositionSettings.SourceTransferRecord, MountInfo = this.SourceDispositionSettings.MountRecord};
        // A mount whose local directory is the literal "$(ProjectDir)" macro is stored with a null
        // LocalDirectory instead.
        if (projectSettings.MountInfo != null && projectSettings.MountInfo.LocalDirectory == "$(ProjectDir)") {
            projectSettings.MountInfo.LocalDirectory = null;
        }
        VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings debugSettings = new VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings();
        VisualGDBProjectHelpers.GDBLaunchParametersNewInstanceBase launchSettings = TargetSettings.Toolchain.BuildGDBLaunchSettings("$(TargetPath)", "", null);
        debugSettings.LaunchGDBSettings = launchSettings;
        // Set only when both host and directory are known. For example, directory "/tmp/app" gives
        // "/tmp/app/$(TargetFileName)".
        if (TargetSettings.DeployHost != null && TargetSettings.DeploymentDirectory != null) {
            debugSettings.DeploymentTargetPath = TargetSettings.DeploymentDirectory + "/$(TargetFileName)";
        }
        settings.ConfigurationName = configurationName;
        settings.Project = projectSettings;
        settings.Build = buildSettings;
        settings.Debug = debugSettings;
        return settings;
    }
    public ProjectSettingsBuilder() {
    }
}
