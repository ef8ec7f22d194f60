/// <summary>
/// Holds a version string as a compile-time constant, which is copied into each assembly that reads
/// it.
/// </summary>
public static class BuildInfo {
    public const string Version = "1.2";
}
