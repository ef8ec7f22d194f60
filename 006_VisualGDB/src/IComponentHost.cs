/// <summary>
/// Create requires a parameterless constructor; the toggle state defaults to Off.
/// </summary>
internal interface IComponentHost : IDetailsHost
{
    IProjectConfiguration Owner { get; }
    ProjectBase Settings { get; }
    /// <summary>The project context the checks read the project's settings, hosts and toolchain from.</summary>
    ProjectContext4 Project { get; }
    /// <summary>The catalog of the packages that can be downloaded, which the checks offer missing packages from.</summary>
    VisualGDB.Backend.DownloadablePackageCatalog CCHost { get; }
    void Initialize(object source, ErrorCode2 code, IRepairable repairable, ToggleState3 state = ToggleState3.Off);
    _Ty Create<_Ty>() where _Ty : IProjectSource2, new();
}
