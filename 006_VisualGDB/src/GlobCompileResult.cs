using System.Text.RegularExpressions;

/// <summary>
/// A filter compiled from a glob: its regex (null for no filter) and whether it includes what it
/// matches; a leading '-' in the glob makes it exclude.
/// </summary>
public struct GlobCompileResult
{
    public readonly Regex Regex;
    public readonly bool IsInclude;

    public GlobCompileResult(Regex regex, bool isInclude)
    {
        Regex = regex;
        IsInclude = isInclude;
    }
}
