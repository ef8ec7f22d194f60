/// <summary>
/// Holds a major/minor pair with an optional suffix for ordering versions. The comparison operators
/// look only at Major, then at Minor when Major is equal, and never at Suffix: 6.1 &gt; 5.15
/// because Major decides, and 5.10 &lt; 5.15 because Minor decides. IsValid tests only for a
/// non-zero Major, which is what default instances have.
/// </summary>
public struct VersionKey
{
    public readonly int Major;
    public readonly int Minor;
    public readonly string Suffix;

    public VersionKey(int major, int minor, string suffix = null)
    {
        Major = major;
        Minor = minor;
        Suffix = suffix;
    }

    public static bool operator <(VersionKey left, VersionKey right)
    {
        if (left.Major != right.Major)
            return left.Major < right.Major;
        return left.Minor < right.Minor;
    }

    public static bool operator <=(VersionKey left, VersionKey right)
    {
        if (left.Major != right.Major)
            return left.Major <= right.Major;
        return left.Minor <= right.Minor;
    }

    public static bool operator >=(VersionKey left, VersionKey right)
    {
        if (left.Major != right.Major)
            return left.Major >= right.Major;
        return left.Minor >= right.Minor;
    }

    public static bool operator >(VersionKey left, VersionKey right)
    {
        if (left.Major != right.Major)
            return left.Major > right.Major;
        return left.Minor > right.Minor;
    }

    public bool IsValid => Major != 0;
}
