using System;

internal interface IDebugSessionCommands : IDetailsHost
{
    IProjectConfiguration CurrentSession { get; }
    /// <summary>The project context the repairs change.</summary>
    ProjectContext4 Project { get; }
    /// <summary>The catalog of the packages that can be downloaded, which repairs install missing packages from.</summary>
    VisualGDB.Backend.DownloadablePackageCatalog CCHost { get; }
    /// <summary>
    /// Start can be called without an argument, in which case it uses RepairOutcome.Default.
    /// </summary>
    void Start(RepairOutcome outcome = RepairOutcome.Default);
    void Stop(RepairOutcome outcome);
    void Attach(Action<IDebugSessionCommands> action, ErrorCode2 errorCode);
    IProjectSettingsSource[] GetBreakpoints();
    void Refresh(VisualGDB.Backend.DownloadablePackageCatalog.PackageSummary summary);
    void Execute(PackageListViewModel.IPackageViewItem item);
}
