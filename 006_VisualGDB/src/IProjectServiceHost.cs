/// <summary>
/// Host callbacks for build system changes, for invalidating IntelliSense and toolchain settings,
/// and for fetching pending changes by type.
/// </summary>
internal interface IProjectServiceHost
{
    void RequestBuildSystemChange(IBuildSettingsProvider provider);

    void InvalidateIntelliSenseSetup();

    void InvalidateToolchainDependentSettings();

    _Type GetPendingChangesObject<_Type>() where _Type : class;
}
