using BSPEngine;

/// <summary>
/// Where the linker of a configuration looks for libraries: the library directories of its flags,
/// and the sysroot that paths starting with "=" are relative to (null when unknown); for a target
/// whose link line is known, also the libraries (-l names) and other inputs it links.
/// </summary>
internal class LinkerInputs
{
    public string[] LibraryDirectories;
    public string StableSourceLocation;
    public string[] Libraries;
    public string[] Inputs;

    public LinkerInputs()
    {
    }

    public LinkerInputs(ToolFlags flags, string stableSourceLocation)
    {
        LibraryDirectories = flags?.AdditionalLibraryDirectories;
        StableSourceLocation = stableSourceLocation;
    }
}
