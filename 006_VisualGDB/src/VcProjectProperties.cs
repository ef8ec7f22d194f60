/// <summary>
/// Internal property name constants for the object file name and build exclusion.
/// </summary>
internal static class VcProjectProperties {
    public const string ObjectFileName = "ObjectFileName";
    public const string ExcludedFromBuild = "ExcludedFromBuild";
}
