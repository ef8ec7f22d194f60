using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using static VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The toolchain side of a project built by the older (make-based) ESP-IDF build system. The
/// ESP32 toolchain the project names compiles it, so its specs are detected as for any GCC
/// project; the flags themselves come from the ESP-IDF makefiles and sdkconfig, so there are no
/// project-level flags to edit or save here, and the flag editors stay off.
/// </summary>
internal class ESPIDFToolchainConfigurator : IToolchainConfigurator, IStateHolder, IDisposable
{
	readonly ProjectContext4 _Context;
	readonly ESPIDFProjectSubsystem _BuildSubsystem;
	readonly EspIdfProjectSubsystem _IDFSubsystem;
	readonly IBuildContext2 _BuildContext;

	public ESPIDFToolchainConfigurator(ProjectContext4 context, ESPIDFProjectSubsystem buildSubsystem, EspIdfProjectSubsystem idfSubsystem, IBuildContext2 buildContext)
	{
		_Context = context;
		_BuildSubsystem = buildSubsystem;
		_IDFSubsystem = idfSubsystem;
		_BuildContext = buildContext;
	}

	public bool HasToolchain => true;

	public bool IsSupported => false;

	public bool RequiresHostBuild => false;

	/// <summary>The toolchain the project settings name.</summary>
	public ManagedToolchain DefaultToolchain => _Context?.Toolchain2;

	/// <summary>
	/// The specs of the project's toolchain (its built-in include directories and macros), as
	/// the build context detects them; null without a toolchain or a build context.
	/// </summary>
	public RawGCCSpecs GetRawGccSpecs(IBuildContext2 context)
	{
		context = context ?? _BuildContext;
		var toolchain = _Context?.Toolchain2;
		if (toolchain == null || context == null)
			return null;

		TargetController controller = _Context.HasOverride ? null : _Context.AlternateHostContext;
		string tmp = controller == null ? "/tmp" : controller.TempDirectory;
		var toolchainContext = new ToolchainContext(_Context.DefaultHostContext, controller, _Context.CommandTransformer, toolchain, new ToolFlags(), tmp, _Context.ExecutablePath, null, null, _Context.HasOverride);
		return context.GetRawGccSpecs(toolchainContext);
	}

	/// <summary>The makefiles are ESP-IDF's own; the project edits none of them.</summary>
	public ConfigurationSettings CreateMakefileReader() => null;

	public void UpdateMakefilePath(string oldPath, string newPath, BuildSubsystemSettingsBase settings)
	{
		// The source directory of the settings is relative to the project, so it moves with it.
	}

	/// <summary>No project-level flags: the empty set.</summary>
	public CompilerFlags2 CreateRunner() => default(CompilerFlags2);

	public BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet filters, ProjectSettingsContext context)
	{
		throw new NotSupportedException("Projects using the legacy ESP-IDF build system (" + _Context?.ProjectDirectory + ") cannot be saved as project templates; please convert them to the CMake-based ESP-IDF build first");
	}

	public void MergeIncludeDirs(IEnumerable<string> directories, ref object state)
	{
		throw new NotSupportedException("The include directories of an ESP-IDF project come from its component makefiles (component.mk); please add them there");
	}

	public void ApplyCompilerFlags(LinkerSettings settings, string configuration, ref object state)
	{
		throw new NotSupportedException("The compiler and linker flags of an ESP-IDF project come from its component makefiles and sdkconfig; please change them there");
	}

	public ToolFlagsResult GetFlagsSnapshot() => new ToolFlagsResult { ToolFlags = new ToolFlags() };

	/// <summary>There are no pending flag edits to carry between the property pages and the build.</summary>
	public object GetState() => null;

	public void SetState(IBuildContext context, object state)
	{
		if (state != null)
			throw new ArgumentException("An ESP-IDF build keeps no pending changes of type " + state.GetType().Name);
	}

	public void Dispose()
	{
	}
}
