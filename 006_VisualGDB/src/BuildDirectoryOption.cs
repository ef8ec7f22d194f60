/// <summary>
/// Holds the build directory choice for one build target kind: GetDirectory returns a forced
/// override first, then DefaultDirectory, then an unforced override, and finally "$(BuildDir)".
/// </summary>
internal class BuildDirectoryOption
{
    public readonly BuildTargetKind Owner;
    public readonly IOutputProvider Context;
    public string Label;
    public string DefaultDirectory;
    public string Directory;
    private string _DirectoryOverride;
    private bool _OverrideForced;

    public BuildDirectoryOption(BuildTargetKind owner, IOutputProvider context)
    {
        Owner = owner;
        Context = context;
    }

    public void SetDirectoryOverride(string directory, bool force = false)
    {
        _DirectoryOverride = directory;
        _OverrideForced = force;
    }

    public string GetDirectory()
    {
        if (_DirectoryOverride != null && _OverrideForced)
            return _DirectoryOverride;
        // Example: DefaultDirectory null and an unforced override "out" gives "out";
        // DefaultDirectory "bin" with that same override gives "bin".
        return DefaultDirectory ?? _DirectoryOverride ?? "$(BuildDir)";
    }
}
