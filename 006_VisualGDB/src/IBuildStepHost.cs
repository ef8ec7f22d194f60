/*
 * Build step host that reports whether it is enabled, its output directory and its toolchain key,
 * and computes commands, gives runners, creates steps, registers options and finishes.
 */
using System;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDBProjectHelpers;

internal interface IBuildStepHost : IResourceHolder, IDisposable {
    bool IsEnabled { get; }
    string OutputDirectory { get; }
    string ComputeCommand(IRemoteSession session, VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo);
    ToolchainKey ToolchainKey { get; }
    BuildRunner GetEnvironment(ProjectContext4 context);
    IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state);
    /// <summary>
    /// command comes in by ref and may be changed; skipped must be assigned before returning, since
    /// it is an out parameter.
    /// </summary>
    void Prepare(VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo, ref string command, out bool skipped);
    void Register(BuildDirectoryOption option);
    void Finish(IBuildMessageSource messages, ProjectContext4 context);
}
