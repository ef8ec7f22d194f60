using BSPEngine;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The build context a Linux project gives its build step: the compiler specs come from a run
/// of the project's compiler on the build machine (LinuxProjectSubsystem.ValidateCompilerFlags),
/// for the language the toolchain context asks for, or from a full toolchain test. A context that
/// names no toolchain uses the project's one.
/// </summary>
internal class ProjectContextImpl : IBuildContext2
{
	readonly ProjectContext4 _Project;

	public ProjectContextImpl(ProjectContext4 project, LinuxProjectSubsystemSettings settings)
	{
		_Project = project;
	}

	public RawGCCSpecs GetRawGccSpecs(ToolchainContext context)
	{
		if (context == null)
			throw new System.ArgumentNullException(nameof(context));
		if (context.ManagedToolchain == null)
			context.ManagedToolchain = _Project?.Toolchain2;
		return LinuxProjectSubsystem.ValidateCompilerFlags(context).Specs;
	}
}
