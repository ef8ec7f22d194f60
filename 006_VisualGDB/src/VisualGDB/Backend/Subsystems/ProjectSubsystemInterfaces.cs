/// <summary>
/// Defines XML-serializable data classes describing a project for building, property editing,
/// debugging and unit-test runs. IDESpecificInfo is the abstract root for details that depend on
/// the kind of project. Its XmlInclude attributes, and those on the nested extension base, let
/// XmlSerializer write and read derived types through base-typed fields.
/// IDELevelProjectInfoForBuilding holds the shared fields, and the property-editing and debugging
/// classes extend it. VisualGDBTestContainer wraps the debugging info for saving to a file, while
/// CodeCoverageInfo and DependentArtifact carry coverage directories and deployable outputs
/// collected from referenced projects.
/// </summary>
[System.Xml.Serialization.XmlInclude(typeof(VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo))]
[System.Xml.Serialization.XmlInclude(typeof(VisualGDB.Backend.Subsystems.ExternalEmbeddedSpecificIDEInfo))]
public abstract class IDESpecificInfo
{
}

namespace VisualGDB.Backend.Subsystems
{
	using BSPEngine;
	using Debugging;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml.Serialization;
	using MeldeTia.Tools;
	using ZalmeZa.Commands;
	using VisualGDBProjectHelpers;

	public class CMakeSpecificIDEInfo : IDESpecificInfo
	{
		/// <summary>
		/// Lets the Extension field below serialize either subclass.
		/// </summary>
		[XmlInclude(typeof(ESPIDFExtension))]
		[XmlInclude(typeof(EmbeddedCMakeExtension))]
		public class ExtensionBase
		{
		}

		public class ESPIDFExtension : ExtensionBase
		{
			public class TestableComponentInfo
			{
				public string ComponentName;
				public string TestPath;
			}

			public TestableComponentInfo[] TestableComponents;
			public string SDKConfigFile;
			public VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake.ESPIDFProjectDescription ProjectDescription;
		}

		public class EmbeddedCMakeExtension : ExtensionBase
		{
			public CMakeTargetReference StartupTargetReference;
			public CMakeTargetReference BSPReference;
			public CMakeTargetReference TestFWReference;
			public string[] AllReferencedLibraries;
		}

		/// <summary>
		/// True when any of the override directory, target name or source file is set, or Install
		/// is set; for example, setting only SpecificTargetName makes it true.
		/// </summary>
		public bool IncompleteBuildRequested
		{
			get => BuildDirectoryOverride != null || SpecificTargetName != null || SpecificSourceFile != null || Install;
		}

		public string CurrentConfiguration;

		public string InstallPrefix;
		public string StagingPrefix;

		/// <summary>
		/// Excluded from XML because a delegate cannot be serialized; it exists only in memory.
		/// </summary>
		[XmlIgnore]
		internal Func<ProjectContext4, bool> ReconfigureProjectCallback;
		public string BuildDirectoryOverride;

		public string SpecificTargetName;
		public string SpecificSourceFile;
		public VisualGDB.ProjectEngine.SingleFileBuildMode SingleFileBuildMode;

		public bool DisconnectRawTerminal;
		public bool RunInSeparateWindow;
		public bool ShowMemoryUsageOutput;
		public ZalmeZa.Commands.ModifiedEnvirionment ExtraBuildEnvironment;

		public string[] AllCMakeFiles;

		/// <summary>
		/// Additional files that affect the build process. If an absolute path is not rooted in the build VM, it is considered a relative path.
		/// </summary>
		public string[] ExtraDependencies;

		public bool Install;

		public bool HasUnitTests;

		public ExtensionBase Extension;
	}

	/// <summary>
	/// Reference to a CMake target extracted from a VisualGDB project.
	/// </summary>
	public partial struct CMakeTargetReference
	{
		public string Name;
		public Dravidor.PropertyEngine.TargetBacktraceEntry Location;

		/// <summary>
		/// True if the name and path of this target have been initialized.
		/// </summary>
		public bool IsValid => Name != null && Location.RawFilePath != null;
		/// <summary>
		/// Falls back to "(empty)" when Name is null.
		/// </summary>
		public override string ToString() => Name ?? "(empty)";
	}

	[XmlInclude(typeof(ArduinoProjectIDEInfo))]
	public class ExternalEmbeddedSpecificIDEInfo : IDESpecificInfo
	{
		public uint FLASHBase = 0xFFFFFFFF, RAMBase = 0xFFFFFFFF;
		public int FLASHSize, RAMSize;
		public string ToolchainBinaryDir, ToolchainPrefix;
		/// <summary>
		/// Strips trailing dashes, so "arm-none-eabi-" becomes "arm-none-eabi"; a null prefix gives
		/// null.
		/// </summary>
		public string ToolchainTargetID { get { return ToolchainPrefix?.TrimEnd('-'); } }
		public ToolchainSubtype ToolchainSubtype;
		public AdvancedMemoryMap OptionalMemoryMap;
	}
	public class ArduinoProjectIDEInfo : ExternalEmbeddedSpecificIDEInfo
	{
		public PropertyDictionary ArduinoVariables;
		public string MKSPIFFSDirectory;
	}

	public class IDELevelProjectInfoForBuilding
	{
		public string TargetPath;
		public IDESpecificInfo ProjectSpecificInfo;
		public string ConfigurationNameOverride;
		public string ExplicitPlatformName;
		public bool BypassCustomBuildSteps;
		public PropertyDictionary ExtraProjectVariables;
		public string SolutionFile;

		public LinkerScriptInfo KnownLinkerScript;

		/// <summary>
		/// These casts yield null when the specific info is not CMake or its extension is not the
		/// embedded kind.
		/// </summary>
		public CMakeSpecificIDEInfo CMakeInfo => ProjectSpecificInfo as CMakeSpecificIDEInfo;
		public CMakeSpecificIDEInfo.EmbeddedCMakeExtension EmbeddedInfo => (CMakeInfo?.Extension as CMakeSpecificIDEInfo.EmbeddedCMakeExtension);

		/// <summary>
		/// Initialized up front so that callers and deserialization can add mappings without a null
		/// check.
		/// </summary>
		public List<SourceDirMapping> SourceDirMappingsFromReferencedProjects = new List<SourceDirMapping>();

		/// <summary>
		/// Computed rather than stored, so it is not serialized. For example, "Debug" with "x64"
		/// gives "-Debug-x64"; with only "Debug" set, the null-plus-string concatenation gives
		/// "-Debug". With neither set, the result is null.
		/// </summary>
		[XmlIgnore]
		public string BuildContextDirectorySuffix
		{
			get
			{
				string suffix = null;
				if (!string.IsNullOrEmpty(ConfigurationNameOverride))
					suffix = suffix + "-" + PathUtils.MakeValidName(ConfigurationNameOverride, PathUtils.NameKind.FileName);
				if (!string.IsNullOrEmpty(ExplicitPlatformName))
					suffix = suffix + "-" + PathUtils.MakeValidName(ExplicitPlatformName, PathUtils.NameKind.FileName);
				return suffix;
			}
		}
	}

	/// <summary>
	/// Extended information about the project's configuration and build settings.
	/// </summary>
	public class IDELevelProjectInfoForPropertyEditing : IDELevelProjectInfoForBuilding
	{
		public string[] KConfigDirectories;
	}

	/// <summary>
	/// Additional information about artifacts to be deployed.
	/// </summary>
	public class DependentArtifact
	{
		/// <summary>
		/// Build-time path
		/// </summary>
		public string BuildPath;

		/// <summary>
		/// Deployment path
		/// </summary>
		public string DeploymentPath;
		public Debugging.RemoteDebugSubsystemSettings.DeploymentCondition? DeploymentCondition;
		public string ShortProjectName;
		public RemoteHostSettings BuildHost, DeploymentHost, MachineToRunGDBServer;

		public bool ContainsDebugSymbols;

		/// <summary>
		/// Uses Equals when both sides are non-null; otherwise two nulls count as the same machine
		/// and null against non-null does not.
		/// </summary>
		internal bool IsSameBuildMachine(RemoteHostSettings machine)
		{
			if (BuildHost != null && machine != null)
				return BuildHost.Equals(machine);
			return BuildHost == machine;
		}

		/// <summary>
		/// A shallow copy, so the host settings objects are shared with the original.
		/// </summary>
		public DependentArtifact Clone() => (DependentArtifact)MemberwiseClone();
	}

	public class CodeCoverageInfo
	{
		public CoverageDirectorySet Directories;
		public bool BuildTimeDirectoryIsLocal;
		/// <summary>
		/// Makes a relative build directory absolute against the base, turns an empty runtime
		/// directory into null, and trims trailing backslashes. For example, base "C:\proj\" with
		/// build "obj\" becomes "C:\proj\obj". Directories and its base and build paths must be
		/// non-null, since they are combined and trimmed without checks.
		/// </summary>
		public void AdjustPaths()
		{
			if (!Path.IsPathRooted(Directories.BuildTimeDirectoryOnBuildMachine))
				Directories.BuildTimeDirectoryOnBuildMachine = Path.Combine(Directories.BaseDirectoryOnWindowsMachine, Directories.BuildTimeDirectoryOnBuildMachine);
			if (Directories.RunTimeDirectoryOnTarget.IsNullOrEmpty())
				Directories.RunTimeDirectoryOnTarget = null;
			Directories.RunTimeDirectoryOnTarget = Directories.RunTimeDirectoryOnTarget?.TrimEnd('\\');
			Directories.BuildTimeDirectoryOnBuildMachine = Directories.BuildTimeDirectoryOnBuildMachine.TrimEnd('\\');
			Directories.BaseDirectoryOnWindowsMachine = Directories.BaseDirectoryOnWindowsMachine.TrimEnd('\\');
		}
	}

	/// <summary>
	/// Extended information about a project that is used when debugging it.
	/// </summary>
	public class IDELevelProjectInfoForDebugging : IDELevelProjectInfoForBuilding
	{
		public string[] AllNatvisFiles;
		public string DeploymentDirectory;
		public bool FirstDependentArtifactIsPrimaryTarget;
		public string[] ExtraLibrariesForLDLibraryPath;
		public CodeCoverageInfo[] CodeCoverage;
		public bool CodeCoverageForMainProjectQueried;
		public SysVarEntry[] AdditionalEmbeddedVariables;
		public string RawTerminalResetSequence;

		/// <summary>
		/// Both lists start empty so that appliers can add entries directly.
		/// </summary>
		public List<DependentArtifact> DependentArtifacts = new List<DependentArtifact>();
		public List<VisualGDB.Backend.Subsystems.Project.SynchronizedDirectory> SynchronizedDirectoriesFromReferences = new List<Project.SynchronizedDirectory>();
	}

	/// <summary>
	/// Contains information that is required by the IDE to run unit tests.
	/// </summary>
	public class VisualGDBTestContainer
	{
		/// <summary>
		/// CreateDebuggingInfo sets this to the full path of its configuration argument.
		/// </summary>
		public string SettingsFile;
		public IDELevelProjectInfoForDebugging ExtendedInfo;
		public UnitTestTargetInfo Target;
		public string[] TestSetFiles;
	}
}
