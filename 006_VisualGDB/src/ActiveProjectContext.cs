/// <summary>
/// The project and platform the IDE has active. A host context running outside the IDE has none
/// and returns null from IHostServices.Platform.
/// </summary>
public abstract class ActiveProjectContext
{
    /// <summary>
    /// Which kind of installed packages was loaded again.
    /// </summary>
    public enum PackageKind
    {
        BSPs,
    }

    /// <summary>
    /// Called after the installed packages of the given kind were loaded again, so the active
    /// project can look up its packages anew; refreshProperties also asks it to reload the
    /// property pages that list them.
    /// </summary>
    public abstract void OnPackagesReloaded(bool refreshProperties, PackageKind kind);
}
