/*
 * A disposable state holder for a toolchain: whether one exists, is supported or needs a host
 * build, its default toolchain and GCC specs, makefile readers and path updates, compiler-flag
 * runners and snapshots, build settings templates, and merging include directories and compiler
 * flags through a ref state object the caller keeps.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using static VisualGDB.Backend.UserProjectTemplate;

internal interface IToolchainConfigurator : IStateHolder, IDisposable
{
	bool HasToolchain { get; }
	RawGCCSpecs GetRawGccSpecs(IBuildContext2 context);
	ConfigurationSettings CreateMakefileReader();
	void UpdateMakefilePath(string oldPath, string newPath, BuildSubsystemSettingsBase settings);
	CompilerFlags2 CreateRunner();
	BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet filters, ProjectSettingsContext context);
	bool IsSupported { get; }
	bool RequiresHostBuild { get; }
	ManagedToolchain DefaultToolchain { get; }
	void MergeIncludeDirs(IEnumerable<string> directories, ref object state);
	void ApplyCompilerFlags(LinkerSettings settings, string configuration, ref object state);
	ToolFlagsResult GetFlagsSnapshot();
}
