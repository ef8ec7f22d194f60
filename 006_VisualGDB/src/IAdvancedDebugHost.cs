/*
 * Joins the build-context, remote-session and resource-holder roles with calls for a debug context
 * and service, a path mapper built from a toolchain, debug method lookup, and attaching sessions.
 */
using System;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;

internal interface IAdvancedDebugHost : IBspBuildContext, IRemoteSession, IResourceHolder, IDisposable {
    IAdvancedProjectDebugContext GetDebugContext();
    IAdvancedProjectDebugService GetDebugService(GdbDebugSession session);
    SourcePathMapper CreateToolchain(ManagedToolchain toolchain, VariableManager variables);
    BSPEngine.LoadedBSP.LoadedDebugMethod ResolveMethod(DebugMethodReference reference);
    void Attach(ProjectContext4 context, DebuggerSession session);
}
