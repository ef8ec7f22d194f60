/*
 * Carries the toolchain, flags, output and configuration names, and rebuild state between make
 * build steps.
 */
using VisualGDB.Backend.NewToolchainEngine;

internal class MakeBuildState : ToolchainDescriptorHolder
{
  public BSPEngine.ToolFlagsExtendedLinkerGroups ToolFlags;
  public ManagedToolchain Toolchain;
  public string OutputName;
  public string ConfigurationName;
  public bool? ShouldRebuild;
  public MakeBuildSubsystem2.MakeVariableOverrides Reporter;
}
