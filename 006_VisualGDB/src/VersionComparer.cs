using System;
using System.Collections.Generic;

/// <summary>
/// Orders dotted version strings by their components: "7.12" comes after "7.2", and a missing
/// component counts as 0, so "7.2" equals "7.2.0". Each component is compared by its leading
/// number, then by the text after it. A null or empty version comes before any other.
/// </summary>
public class VersionComparer : IComparer<string>
{
    readonly bool _PreReleaseFirst;

    /// <summary>
    /// With preReleaseFirst, the text after the first '-' is a pre-release tag: "1.0.0-beta" comes
    /// before "1.0.0", and tags of equal versions are compared among themselves.
    /// </summary>
    public VersionComparer(bool preReleaseFirst)
    {
        _PreReleaseFirst = preReleaseFirst;
    }

    int IComparer<string>.Compare(string x, string y)
    {
        return Compare(x, y, _PreReleaseFirst);
    }

    public static int Compare(string x, string y)
    {
        return Compare(x, y, false);
    }

    public static int Compare(string x, string y, bool preReleaseFirst)
    {
        if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y))
            return string.IsNullOrEmpty(x) ? (string.IsNullOrEmpty(y) ? 0 : -1) : 1;

        string tagX = null, tagY = null;
        if (preReleaseFirst)
        {
            x = SplitTag(x, out tagX);
            y = SplitTag(y, out tagY);
        }

        string[] partsX = x.Split('.'), partsY = y.Split('.');
        for (int i = 0; i < Math.Max(partsX.Length, partsY.Length); i++)
        {
            int result = CompareComponent(i < partsX.Length ? partsX[i] : "0", i < partsY.Length ? partsY[i] : "0");
            if (result != 0)
                return result;
        }

        if (tagX == null || tagY == null)
            return tagX == null ? (tagY == null ? 0 : 1) : -1;
        return Compare(tagX, tagY, false);
    }

    static string SplitTag(string version, out string tag)
    {
        int dash = version.IndexOf('-');
        tag = dash < 0 ? null : version.Substring(dash + 1);
        return dash < 0 ? version : version.Substring(0, dash);
    }

    static int CompareComponent(string x, string y)
    {
        int digitsX = CountDigits(x), digitsY = CountDigits(y);
        string numberX = x.Substring(0, digitsX).TrimStart('0'), numberY = y.Substring(0, digitsY).TrimStart('0');
        if (numberX.Length != numberY.Length)
            return numberX.Length < numberY.Length ? -1 : 1;
        int result = string.CompareOrdinal(numberX, numberY);
        if (result != 0)
            return Math.Sign(result);
        return Math.Sign(string.Compare(x.Substring(digitsX), y.Substring(digitsY), StringComparison.OrdinalIgnoreCase));
    }

    static int CountDigits(string text)
    {
        int count = 0;
        while (count < text.Length && char.IsDigit(text[count]))
            count++;
        return count;
    }
}
