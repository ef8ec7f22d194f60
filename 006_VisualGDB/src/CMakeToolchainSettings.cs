/*
 * Holds one CMake toolchain configuration as plain public fields with no logic, so callers fill
 * and read them directly; the fields marked with ? may stay null.
 */
using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.CMake;

internal class CMakeToolchainSettings : ToolchainDescriptorHolder
{
    public ManagedToolchain Toolchain;
    public string SettingsFile;
    public BuildFlagTypes.CMakeOptions? OptionalRevision;
    public CMakeBuildSubsystemSettings.CMakeBuildType? BuildType;
    public BuildFlagTypes.CMakeArgumentList Configuration;
    public BuildFlagTypes.CMakeCommandInfo? OptionalPlatform;
    public SettingsHolderBase Options;
    /// <summary>
    /// A Dictionary keyed by string: Add throws on a duplicate key, while the indexer replaces the
    /// earlier entry.
    /// </summary>
    public Dictionary<string, LinkerSettings> Overrides;
}
