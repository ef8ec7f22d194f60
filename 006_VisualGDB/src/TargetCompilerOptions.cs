/// <summary>
/// Flags and linker inputs that a build subsystem adds to a target's own ones. Strings are appended
/// after a space; lists are combined with the target's lists.
/// </summary>
internal struct TargetCompilerOptions
{
    public string CFlags;
    public string CxxFlags;
    public string LdFlags;
    /// <summary>
    /// Flags passed to both the C and the C++ compiler.
    /// </summary>
    public string CommonFlags;
    public string[] LinkerInputs;
    public string[] LibraryDirectories;
    public string[] Libraries;
}
