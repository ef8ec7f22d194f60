/*
 * A disposable remote session that also holds resources and answers per-project build questions:
 * the configured MCU and its memory map from a linker script, the toolchain, the MCU definition
 * file (read or set with an overwrite choice), test hosts, capabilities and functions that cannot
 * be instrumented.
 */
using System;
using BSPEngine;
using LanlaLix.Logic;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.TestEngine;

internal interface IBspBuildContext : IRemoteSession, IResourceHolder, IDisposable
{
	AdvancedMemoryMap LoadMemoryMap(LoadedBSP.ConfiguredMCU mcu, LinkerScriptInfo linkerScript, ProjectContext4 project);
	ManagedToolchain GetToolchain(ProjectContext4 project);
	LoadedBSP.ConfiguredMCU GetConfiguredMcu(ProjectContext4 project, object state = null);
	string GetMcuDefinitionFile(ProjectContext4 context);
	bool TrySetMcuDefinitionFile(ProjectContext4 context, string path, bool overwrite);
	TestFrameworkInfo CreateTestHost(ProjectContext4 project, object state, TestFrameworkDefinition framework);
	ExportOptions Capabilities { get; }
	NonInstrumentableFunctionCollection NonInstrumentableFunctions { get; }
}
