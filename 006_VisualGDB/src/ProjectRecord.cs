/// <summary>
/// Record of a project's name, path, version string and verification mode.
/// </summary>
internal struct ProjectRecord {
    public string Name;
    public string Path;
    public string Version;
    public VerificationMode Settings;
}
