/*
 * Holds a project's toolchain build settings as plain public fields. The two nullable switches can
 * also record that no choice was made.
 */
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDBProjectHelpers;

class ToolchainSubsystemSettings : ToolchainDescriptorHolder
{
	public ManagedToolchain Toolchain;
	public RemoteHostSettings RemoteHost;
	public BSPEngine.ToolFlags ToolFlags;
	public ToolchainSettings ProjectInfo;
	public ProjectRecord[] BuildVariables;
	public ModifiedEnvirionment Environment;
	public BuildVariable[] VariableList;
	public bool? UseParallelBuild, UseIncrementalBuild;
}
