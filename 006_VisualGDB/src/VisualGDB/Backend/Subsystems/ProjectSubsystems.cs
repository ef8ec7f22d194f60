using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems
{
    public class ProjectSubsystemSettingsBase
    {
        /// <summary>
        /// Optional - name of a file where to keep common settings for all configurations (such as internal Eclipse project paths).
        /// </summary>
        public string CommonSettingsFile;
        public VisualGDBProjectHelpers.SourceDirMapping CustomSourceDirectories = new VisualGDBProjectHelpers.SourceDirMapping();
        /// <summary>
        /// If true and the project has a file system partition, VisualGDB tries to program it automatically when starting debugging
        /// </summary>
        public bool AutoProgramSPIFFSPartition = true;

        /// <summary>
        /// Not serialized; ResolvedProjectSettings sets it from the matching configuration each
        /// time settings are resolved.
        /// </summary>
        [XmlIgnore]
        public ProjectSubsystemSettingsExtensionBase Extension;
    }

    /// <summary>
    /// Empty base for per-configuration project extensions; configurations supply derived types.
    /// </summary>
    public class ProjectSubsystemSettingsExtensionBase
    {
    }

    public class BuildSubsystemSettingsExtensionBase
    {

    }

    /// <summary>
    /// Base class for mergeable build subsystem settings. Configurations can provide objects of this type via MergeableBuildSettingsExtension
    /// </summary>
    public class MergeableBuildSubsystemSettingsExtensionBase
	{
	}

	/// <summary>
	/// Base for build subsystem settings; concrete subsystems derive from it and are registered as
	/// known types for XML serialization.
	/// </summary>
	public class BuildSubsystemSettingsBase
    {
        [XmlIgnore]
        public BuildSubsystemSettingsExtensionBase Extension;
        /// <summary>
        /// Null means the log mode is left unset by this settings object.
        /// </summary>
        public ProjectBuildLogMode? BuildLogMode = null;
    }

    public class BuildSubsystemSettingsWithToolchain : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// ID of the toolchain selected for the project. 
        /// </summary>
        public BSPEngine.ToolchainKey ToolchainID;

        public VisualGDB.Wizard.Toolchains.ToolchainDefinition Toolchain;
    }

    public class DebugSubsystemSettingsExtensionBase
    {

    }

    public class DebugSubsystemSettingsBase
    {
        /// <summary>
        /// Not serialized; filled from the matching configuration during resolution.
        /// </summary>
        [XmlIgnore]
        public DebugSubsystemSettingsExtensionBase Extension;
        public VisualGDBProjectHelpers.GDBStartup AdditionalStartupCommands;
        /// <summary>
        /// Created up front so callers can read it without a null check on a freshly built object.
        /// </summary>
        public VisualGDBProjectHelpers.GDBSettings AdditionalGDBSettings = new VisualGDBProjectHelpers.GDBSettings();
    }

    public class DirectDebugSubsystemSettingsBase : DebugSubsystemSettingsBase
    {
        /// <summary>
        /// Optional configuration for launching GDB.
        /// </summary>
        public VisualGDBProjectHelpers.GDBLaunchParameters LaunchGDBSettings;
        /// <summary>
        /// If true, VisualGDB will generate Ctrl-Break signal instead of Ctrl-C when requesting target to break. Windows-only.
        /// </summary>
        public bool GenerateCtrlBreakInsteadOfCtrlC;
        public string EmbeddedThreadPlugin;
		/// <summary>
		/// If true, no warnings are generated for unknown $(Variables) in commands passed to GDB.
		/// </summary>
		public bool SuppressArgumentVariablesCheck;
	}
}
