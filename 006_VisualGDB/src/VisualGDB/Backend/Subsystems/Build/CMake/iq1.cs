/*
 * Defines the XML-serialized settings of the CMake build subsystem: generator, build type,
 * directories, prefixes and toolchain options, plus nested project-mode settings. The project-mode
 * settings carry per-target settings, project tree options and platform extensions. The
 * configuration builder reads these fields to produce CMake variables, and EffectiveExtension
 * selects a single active platform extension. The enums supply build type names, case rules for
 * configuration names, and labels for tree and header-discovery options. A separate mergeable
 * extension lets individual configurations add definitions or override the build type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Core.CMakeClient;
using VisualGDB.Core.Utils;
using VisualGDB.WPF.Embedded;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
    /// <summary>
    /// Names this type in XML serialization.
    /// </summary>
    [XmlType("com.visualgdb.build.cmake")]
    public class CMakeBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
        /// <summary>
        /// Its enum member name is used directly as CMAKE_BUILD_TYPE when no configuration override
        /// applies.
        /// </summary>
        public CMakeBuildType ConfigurationType;
        /// <summary>
        /// When it contains a slash or backslash, the builder computes the source directory
        /// relative to the build directory.
        /// </summary>
        public string BinaryDirectory;
        public string RelativeSourceDirectory = "";
        public string MainCMakeTarget;
        public CommandLineAction MakeCommandTemplate;
        public CommandLineAction CMakeCommand;
        public string ExplicitDebugTarget;
        public bool ExportCompileCommands;
        public bool DisableToolchainFile;
        public string[] ExtraModuleDirectories;
        public string[] ExtraPrefixDirectories;
        public string[] ExtraConfigurationVariables;
        public string CMakeSystemName;
        /// <summary>
        /// Generator name; null falls back to the application default, and only for "Ninja" is
        /// CMAKE_COLOR_MAKEFILE left unset.
        /// </summary>
        public string CMakeMakefileType;
        /// <summary>
        /// Used instead of a generated toolchain file when no project-mode extension is active;
        /// macros are expanded before use.
        /// </summary>
        public string ExistingToolchainFile;
        /// <summary>
        /// PrefixOnBuildMachine becomes the staging or install prefix. On a secondary host,
        /// OptionalDeploymentPrefix becomes CMAKE_INSTALL_PREFIX and makes buildDir/install the
        /// default staging prefix.
        /// </summary>
        public string PrefixOnBuildMachine, OptionalDeploymentPrefix;
        public bool DeployAsRoot;
        public CMakeCleanMode CMakeCleanMode;
        public bool UseCCache;
        public CMakeProjectModeSettings ProjectModeSettings;

        /// <summary>
        /// The three recognized generator names map directly, null or empty maps to Default, and
        /// any other name maps to Other.
        /// </summary>
        internal KnownBuildSubsystem DetermineBuildSystem()
        {
            switch (CMakeMakefileType)
            {
                case "Unix Makefiles":
                    return KnownBuildSubsystem.UnixMake;
                case "MinGW Makefiles":
                    return KnownBuildSubsystem.MinGWMake;
                case "Ninja":
                    return KnownBuildSubsystem.Ninja;
                case "":
                case null:
                    return KnownBuildSubsystem.Default;
            }

            return KnownBuildSubsystem.Other;
        }

        public bool IsNinja => CMakeMakefileType == "Ninja";

        public bool UpdateSourcesInCMakeFile = true;

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares arrays, command actions and
        /// ProjectModeSettings with the original.
        /// </summary>
        internal CMakeBuildSubsystemSettings Clone()
        {
            return (CMakeBuildSubsystemSettings)MemberwiseClone();
        }

        /// <summary>
        /// The member names double as CMake build type strings and as the standard names matched
        /// when normalizing custom configuration names.
        /// </summary>
        public enum CMakeBuildType
        {
            DEBUG,
            RELEASE,
            RELWITHDEBINFO,
            MINSIZEREL
        }

        public class VirtualProjectItemFolder
        {
            public string Name = "New Virtual Folder";
            public List<VirtualProjectItemFolder> Subfolders = new List<VirtualProjectItemFolder>();
            public List<string> Contents = new List<string>();

            public override string ToString()
            {
                return Name;
            }
        }

        public struct CMakeTargetSpecificSettings
        {
            public string TargetID;
            public struct DebugSettings
            {
                public string Arguments;
                public string WorkingDirectory;
            }

            /// <summary>
            /// Default deployment path template made of macros.
            /// </summary>
            public const string DefaultDeploymentPath = "$(DeployDir)/%(FileName)";

            public struct DeploymentSettings
            {
                public string Path;
                public RemoteDebugSubsystemSettings.DeploymentCondition Mode;
                public bool DeployIfNotSpecificallyReferenced;
                public bool DoNotDeployVersionedBinaries;
                public string AdditionalNamesForDeplyoment;
            }

            public DebugSettings Debug;
            public DeploymentSettings Deployment;
            public VirtualSourceFolder RootVirtualSourceFolder;
            public string AlternateNameForBuilding;
            public string[] AlternateHeaderDirectories;
            public TargetHeaderDiscoveryMode HeaderDiscoveryMode;
            public List<ResourceDirectoryReference> ResourceDirectories;
            public PropertyDictionary.KeyValue[] AdditionalInternalVariables;
        }

        /// <summary>
        /// Settings for project mode; when present, they also enable normalization of configuration
        /// name overrides.
        /// </summary>
        public class CMakeProjectModeSettings
        {
            public struct CMakeProjectItemSettings
            {
                public bool GroupSourcesByTypes;
                public bool GroupSourcesByPaths;
                public bool GroupTargetsByPaths;
                public bool FollowCMakeSourceGroups;
                public bool AutoRefreshProject;
                public bool AlwaysConsiderOutdated;
                public bool SortTargetsByName;
                public RedundantTargetHideMode RedundantTargetMode;
                public bool SortSourcesByName;
                public bool BuildAllTargetsInSubdir;
                public bool FoldSingleItemPathLevels;
                /// <summary>Ask CMake whether the project is up to date and skip the build when it is.</summary>
                public bool UseCMakeUpToDateCheck;
            }

            public CMakeTargetSpecificSettings[] TargetSpecificSettings;
            public string DeploymentDirectory;
            public Guid ProjectGUID;
            public string[] ExtraFiles;
            /// <summary>
            /// Case applied to a normalized configuration name override.
            /// </summary>
            public ConfigurationTypeCase ConfigurationNameCase;
            public SccInformation SourceControl;
            public string[] HeaderExtensions;
            public DebugOnlyTarget[] DebugOnlyTargets;
            public string CustomTargetDefinitionDirectory;
            public string StartupTarget;
            /// <summary>
            /// Defaults turn on grouping by types, paths and targets, auto refresh, both sortings
            /// and folding of single-item levels. Every other flag, UseCMakeUpToDateCheck included,
            /// starts false, and RedundantTargetMode starts at HideOuterProjectTargets.
            /// </summary>
            public CMakeProjectItemSettings ProjectItemSettings = new CMakeProjectItemSettings() { GroupSourcesByPaths = true, GroupSourcesByTypes = true, GroupTargetsByPaths = true, FollowCMakeSourceGroups = false, AutoRefreshProject = true, SortTargetsByName = true, SortSourcesByName = true, FoldSingleItemPathLevels = true };
            public bool SetLDLibraryPathFromDependentArtifacts = true;
            public List<VirtualProjectItemFolder> VirtualFolders = new List<VirtualProjectItemFolder>();
            public TargetHeaderDiscoveryMode DefaultHeaderDiscoveryMode = TargetHeaderDiscoveryMode.None;
            public bool EnableFastUpToDateCheck = true;

            public AndroidSettings AndroidExtension;
            public ESPIDFSettings ESPIDFExtension;
            public NRFConnectSettings NRFConnectExtension;

            /// <summary>
            /// Untyped slot for further extensions; it counts only if it implements
            /// ICMakeProjectModeSettingsExtension.
            /// </summary>
            public object Extension;

            /// <summary>
            /// Not serialized. Returns the first non-null extension in the fixed order Android,
            /// ESP-IDF, nRF Connect, then Extension, so when several are set only the first is
            /// used.
            /// </summary>
            [XmlIgnore]
            public ICMakeProjectModeSettingsExtension EffectiveExtension
            {
                get
                {
                    if (AndroidExtension != null)
                        return AndroidExtension;
                    if (ESPIDFExtension != null)
                        return ESPIDFExtension;
                    if (NRFConnectExtension != null)
                        return NRFConnectExtension;
                    if (Extension is ICMakeProjectModeSettingsExtension eme)
                        return eme;
                    return null;
                }
            }
        }

        public class AndroidSettings : AndroidGradleBuildSubsystemSettings, ICMakeProjectModeSettingsExtension
        {
        }

        public class ESPIDFSettings : ICMakeProjectModeSettingsExtension
        {
            /// <summary>
            /// The checkout whose path becomes IDF_PATH, or ADF_PATH for ESP-ADF.
            /// </summary>
            public IDFCheckoutDatabase.IDFCheckout IDFCheckout;
            public string MainComponentName;
            public string COMPort;
            public string BaudRate;
            /// <summary>
            /// Joined with spaces into TEST_COMPONENTS when non-null.
            /// </summary>
            public string[] EnabledUnitTests;
            public bool SuppressTestPrerequisiteChecks;
            public bool UseCCache;
            /// <summary>
            /// Takes precedence over DeviceID when choosing IDF_TARGET.
            /// </summary>
            public string IDFTarget;
            public string DeviceID;
        }

        public class NRFConnectSettings : ICMakeProjectModeSettingsExtension
        {
            public string SDKVersion;
            public string NetworkCPUFirmware;
        }

        public enum RedundantTargetHideMode
        {
            [DisplayLabel("Hide Targets from Outer Project")]
            HideOuterProjectTargets,
            [DisplayLabel("Hide Targets from Inner Project")]
            HideInnerProjectTargets,
            [DisplayLabel("Keep Redundant Targets")]
            DoNotHide
        }

        /// <summary>
        /// UpcaseFirstLetter has no branch in the builder's normalization, so it leaves the chosen
        /// name as it is.
        /// </summary>
        public enum ConfigurationTypeCase { Upper, UpcaseFirstLetter, Lower };

        public enum UpToDateCheckType
        {
            Ninja,
            None,
            CMake
        }

        public enum TargetHeaderDiscoveryMode
        {
            Default,
            [DisplayLabel("Explicitly Referenced Only")]
            None,
            [DisplayLabel("All From Target Directory")]
            HeaderDirectoryOnly,
            [DisplayLabel("All From Target Directory and Subdirectories")]
            HeaderDirectoryAndSubdirectories
        }
    }

    /// <summary>
    /// Per-configuration additions: AdditionalDefinitions are parsed into cache variables, and a
    /// non-null BuildTypeOverride replaces CMAKE_BUILD_TYPE, with the last extension winning.
    /// </summary>
    [XmlType("com.visualgdb.build.cmake.mergeable")]
    public class MergeableCMakeBuildSubsystemSettingsExtension : MergeableBuildSubsystemSettingsExtensionBase
    {
        public string[] AdditionalDefinitions;
        public string BuildTypeOverride;
    }
}
