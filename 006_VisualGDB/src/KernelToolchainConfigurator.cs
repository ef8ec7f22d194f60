using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using static VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The toolchain side of a custom kernel project. The kernel's own build system (its .config and
/// makefiles) picks the compiler and every flag, and the code model takes them from the build's
/// per-file commands; so there are no project-level flags to detect, edit or save here, and the
/// flag editors of the property pages stay off (IsSupported is false).
/// </summary>
internal class KernelToolchainConfigurator : IToolchainConfigurator, IStateHolder, IDisposable
{
	readonly ProjectContext4 _Context;

	public KernelToolchainConfigurator(ProjectContext4 context)
	{
		_Context = context;
	}

	/// <summary>The kernel is built with the compiler its own makefiles name.</summary>
	public bool HasToolchain => true;

	public bool IsSupported => false;

	public bool RequiresHostBuild => false;

	public ManagedToolchain DefaultToolchain => null;

	/// <summary>
	/// No specs are detected up front: each file's include directories and macros come from its
	/// compile command in the kernel build.
	/// </summary>
	public RawGCCSpecs GetRawGccSpecs(IBuildContext2 context) => null;

	/// <summary>The kernel makefiles are the kernel's own; the project edits none of them.</summary>
	public ConfigurationSettings CreateMakefileReader() => null;

	public void UpdateMakefilePath(string oldPath, string newPath, BuildSubsystemSettingsBase settings)
	{
		// The kernel's makefiles stay where the kernel tree has them.
	}

	/// <summary>No project-level flags: the empty set.</summary>
	public CompilerFlags2 CreateRunner() => default(CompilerFlags2);

	public BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet filters, ProjectSettingsContext context)
	{
		throw new NotSupportedException("Linux kernel projects (" + _Context?.ProjectDirectory + ") cannot be saved as project templates");
	}

	public void MergeIncludeDirs(IEnumerable<string> directories, ref object state)
	{
		// Include directories are the kernel build's; none are added to the project.
	}

	public void ApplyCompilerFlags(LinkerSettings settings, string configuration, ref object state)
	{
		// Flags are the kernel build's; none are added to the project.
	}

	public ToolFlagsResult GetFlagsSnapshot() => new ToolFlagsResult { ToolFlags = new ToolFlags() };

	/// <summary>There are no pending flag edits to carry between the property pages and the build.</summary>
	public object GetState() => null;

	public void SetState(IBuildContext context, object state)
	{
		// Nothing to write back: see GetState.
	}

	public void Dispose()
	{
	}
}
