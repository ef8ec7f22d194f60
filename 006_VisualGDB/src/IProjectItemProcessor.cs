/// <summary>
/// Lists, installs or removes kernel packages, applies setup options and cleans the package cache,
/// each call taking the build settings it acts on.
/// </summary>
internal interface IProjectItemProcessor : IKernelReleaseSource {
    KernelPackage[] ListKernelPackages(IBuildSettingsAccess settings, bool refresh);
    IMatchable StructuredVersion {
        get;
    }
    void InstallOrRemovePackage(IBuildSettingsAccess settings, KernelPackage package, Mode2 mode);
    void ApplySetupOptions(IBuildSettingsAccess settings, ModuleKinds kinds);
    void CleanPackageCache(IBuildSettingsAccess settings, AccessFlags5 access);
    ItemPathGroup Settings {
        get;
    }
}
