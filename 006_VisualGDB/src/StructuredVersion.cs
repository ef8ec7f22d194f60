/*
 * Parses version strings of the exact form "major.minor.patch-suffix" into numbers plus a
 * free-text suffix, and rebuilds them as strings. A string that does not match yields the default
 * value, which IsValid reports as invalid because Major is then 0.
 */
using System;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

public struct StructuredVersion
{
    static readonly Regex VersionParser = new Regex("^([0-9]+)\\.([0-9]+)\\.([0-9]+)-(.*)$");
    public readonly int Major, Minor, Patch;
    public readonly string Suffix;

    public static StructuredVersion Parse(string version)
    {
        var match = VersionParser.Match(version);
        if (match.Success)
            return new StructuredVersion(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), match.Groups[4].Value);
        else
            return default;
    }

    public string NumericVersion => $"{Major}.{Minor}.{Patch}";

    public string MajorMinorVersion => $"{Major}.{Minor}";

    public string BaseRelease => Suffix.SplitToKeyValueAt('-').Key;

    public string ReleaseTag => Suffix.SplitToKeyValueAt('-').Value;

    public StructuredVersion(int major, int minor, int patch, string suffix)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Suffix = suffix;
    }

    public override string ToString()
    {
        return NumericVersion + "-" + Suffix;
    }

    /// <summary>
    /// A string like "0.1.2-x" parses but still counts as invalid here.
    /// </summary>
    public bool IsValid => Major > 0;

    /// <summary>
    /// Struct Equals compares every field, so the suffix must match too and not only the numbers.
    /// </summary>
    public static bool operator ==(StructuredVersion left, StructuredVersion right) => left.Equals(right);

    public static bool operator !=(StructuredVersion left, StructuredVersion right) => !left.Equals(right);

}
