/// <summary>
/// What a project repair changed, so the project can redo what depends on it: nothing in
/// particular, the toolchain the project uses, or the build environment (toolchain profiles,
/// packages) around it.
/// </summary>
public enum RepairOutcome
{
	Default,
	ToolchainChanged,
	EnvironmentSetup,
}
