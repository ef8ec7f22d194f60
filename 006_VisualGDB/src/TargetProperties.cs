/// <summary>
/// Property key strings for target name, sources and include directories.
/// </summary>
public static class TargetProperties {
    public const string IncludeDirs = "target.includedirs";
    public const string TargetName = "target.name";
    public const string TargetSources = "target.sources";
}
