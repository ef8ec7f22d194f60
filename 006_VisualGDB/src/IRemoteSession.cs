/*
 * Disposable session bound to one remote project. It connects, deploys host settings and property
 * sheets, syncs sources, builds with a managed toolchain, and resolves components, files, items
 * and build contexts for a ProjectContext4. HostSettings and ActiveHostSettings are exposed
 * separately, while IsConnected, IsBusy and IsDisposed report the session's state.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Commands;

internal interface IRemoteSession : IResourceHolder, IDisposable
{
    string ProjectName { get; }
    string ProjectPath { get; }
    RemoteHostSettings HostSettings { get; }
    RemoteHostSettings ActiveHostSettings { get; }
    bool IsConnected { get; }
    /// <summary>
    /// changed is an out parameter, so every implementation must assign it before it returns
    /// normally.
    /// </summary>
    void Connect(VariableManager variables, bool interactive, out bool changed);
    ComponentBase Resolve(ProjectContext4 context);
    void Deploy(RemoteHostSettings settings, VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping mapping, VisualGDB.Backend.Subsystems.Settings.VisualGDBPropertySheet[] propertySheets);
    void Sync(TestFrameworkInfo framework, VisualGDBProjectHelpers.SourceDirMapping mapping);
    void Build(ProjectContext4 context, ProjectContext3.IToolchainRegistrar registrar, VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain);
    IEnumerable<ISettingsResolver> GetFiles(ProjectContext4 context);
    IEnumerable<IProjectTargetResolver> GetItems(ProjectContext4 context);
    IBuildContext2 Query(ProjectContext4 context, object argument);
    bool IsBusy { get; }
    bool IsDisposed { get; }
}
