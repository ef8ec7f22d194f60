/*
 * Builds the settings object for a build subsystem from the edit context, make configuration,
 * toolchain, tool and compiler flags, file transfer, test framework and remote host, and exposes a
 * toolchain-validating settings page.
 */
using BSPEngine;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;

internal interface IBuildSubsystemFactory
{
	IToolchainValidator SettingsPage { get; }
	BuildSubsystemSettingsBase CreateSubsystemSettings(IProjectEditContext editContext, IMakeConfiguration configuration, bool isNew, ManagedToolchain toolchain, ToolFlags flags, ProbeBase.CompilerFlagsInfo compilerFlags, ToolchainType toolchainType, IFileTransferSettings transferSettings, BuildProjectContext buildContext, TestFrameworkInfo testFramework, RemoteHostSettings remoteHost);
}
