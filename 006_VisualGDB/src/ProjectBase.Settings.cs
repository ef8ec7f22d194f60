using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// The settings a project is loaded from (its .vgdbproj/.vgdbsettings file) and, for CMake
/// projects, the project-mode settings kept in it: the view options of the project tree and the
/// settings of each target, which are written back into the file when a target's settings change.
/// </summary>
internal abstract partial class ProjectBase
{
	Dictionary<string, CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings> _TargetSpecificSettings;

	protected ProjectBase()
	{
	}

	protected ProjectBase(VisualGDBProjectSettings2 settings)
	{
		ProjectSettings2 = settings;
	}

	/// <summary>
	/// A project of an extension (CMake, embedded CMake, ESP-IDF, Android): the extension gives
	/// the icons, the target rules and the property editors of its project tree.
	/// </summary>
	protected ProjectBase(ProjectHost extension, VisualGDBProjectSettings2 settings)
		: this(settings)
	{
		Extension = extension;
	}

	/// <summary>
	/// The context of the active configuration (its hosts, toolchain, build directory and output),
	/// made again whenever the configuration is loaded; null until then.
	/// </summary>
	public ProjectContext4 ActiveContext
	{
		get { return _ActiveContext; }
		protected set
		{
			_ActiveContext = value;
			UpdateRemoteFileSystem(value);
		}
	}

	ProjectContext4 _ActiveContext;

	/// <summary>
	/// The IDE hierarchy that shows the project: it saves the open documents of the tree nodes a
	/// predicate picks (Filter), opens files in the editor (Select) and hands out the current text
	/// of the files the project edits. The hierarchy sets it when it takes the project; null
	/// before that.
	/// </summary>
	public IDeviceCatalog FileLoader { get; set; }

	/// <summary>The settings file of the project; null for projects that keep none.</summary>
	public VisualGDBProjectSettings2 ProjectSettings2 { get; }

	/// <summary>The extension that made the project; null for projects made without one.</summary>
	public ProjectHost Extension { get; }

	public string ProjectFilePath => ProjectSettings2?.SavedFileName;

	/// <summary>The build settings of a CMake project; null when the project is built otherwise.</summary>
	public CMakeBuildSubsystemSettings CMakeSettings => ProjectSettings2?.Build as CMakeBuildSubsystemSettings;

	/// <summary>
	/// The project-mode settings of a CMake project (debug-only targets, per-target settings, the
	/// tree view options...), made on first use when the file has none.
	/// </summary>
	public CMakeBuildSubsystemSettings.CMakeProjectModeSettings BuildSettings
	{
		get
		{
			var cmake = CMakeSettings ?? throw new InvalidOperationException(ProjectFilePath + " is not a CMake-based project");
			return cmake.ProjectModeSettings ?? (cmake.ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings());
		}
	}

	/// <summary>How the project tree groups and sorts the targets and their sources.</summary>
	public CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings ViewSettings => BuildSettings.ProjectItemSettings;

	/// <summary>
	/// The settings of each target, by target name. When two entries of the file name the same
	/// target, the later one wins; entries without a name are kept under the empty name. Changes
	/// reach the file through RequestConfigurationFileUpdate.
	/// </summary>
	public Dictionary<string, CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings> TargetSpecificSettings
	{
		get
		{
			if (_TargetSpecificSettings == null)
				_TargetSpecificSettings = BuildSettings.TargetSpecificSettings.EnsureNotNull().ToOverridingDictionary(s => s.TargetID ?? "", (IEqualityComparer<string>)null);
			return _TargetSpecificSettings;
		}
	}

	/// <summary>The property editors of the extension's property pages, by option group name.</summary>
	public Dictionary<string, Type> PropertyEditorTypes => Extension?.Sources2.TypeByName ?? new Dictionary<string, Type>();

	/// <summary>
	/// Writes the per-target settings back into the project-mode settings and saves the settings
	/// file.
	/// </summary>
	public virtual void RequestConfigurationFileUpdate()
	{
		if (_TargetSpecificSettings != null)
			BuildSettings.TargetSpecificSettings = _TargetSpecificSettings.Values.ToArray();
		ProjectSettings2?.SaveOrThrow();
	}

	/// <summary>A target made by a test framework reference (its host is a test configuration).</summary>
	public static bool IsTestFramework(ProjectModel.BuildTarget target) => target?.Host is ProjectConfigurations.TestConfiguration;
}
