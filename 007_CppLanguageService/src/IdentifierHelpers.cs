/*
 * Normalizes C++ identifier spellings. StripPrefix removes leading underscores or a two-character
 * prefix such as "m_". NamesEqual compares two names case-insensitively after stripping the prefix
 * and removing every underscore. ApplyIdentifierCase optionally strips the prefix, recases only
 * the first letter, then prepends a prefix.
 */
using System;

/// <summary>
///  The identifier format helper.
/// </summary>
internal static class IdentifierHelpers
{
    public static string StripPrefix(string i)
    {
        if (string.IsNullOrEmpty(i))
            return "";
        // For example, "__x" becomes "x" and "m_count" becomes "count". "a_" is returned unchanged
        // because the second branch needs at least three characters.
        if (i[0] == '_')
            return i.TrimStart('_');
        else if (i.Length >= 3 && i[1] == '_')
            return i.Substring(2);
        else
            return i;
    }

    public static bool NamesEqual(string s1, string s2)
    {
        s1 = IdentifierHelpers.StripPrefix(s1);
        s2 = IdentifierHelpers.StripPrefix(s2);
        // For example, "m_item_count" becomes "itemcount", which then matches "ItemCount" under
        // the case-insensitive comparison.
        s1 = s1.Replace("_", "");
        s2 = s2.Replace("_", "");

		return object.ReferenceEquals(s1, s2) || System.StringComparer.InvariantCultureIgnoreCase.Compare(s1, s2) == 0;
    }


    public static string ApplyIdentifierCase(string baseApiName, string prefix,
        CppLanguageService.CppLanguageServiceSettings.IdentifierCase formatMethodName, bool trim)
    {
        // Remove leading underscores and single-letter prefixes such as m_
        if (trim)
            baseApiName = StripPrefix(baseApiName);
        if (baseApiName.Length > 0)
        {
            // Any other enum value leaves the name unchanged apart from the optional strip.
            switch (formatMethodName)
            {
                case CppLanguageService.CppLanguageServiceSettings.IdentifierCase.Uppercase:
                    baseApiName = char.ToUpper(baseApiName[0]) + baseApiName.Substring(1);
                    break;

                case CppLanguageService.CppLanguageServiceSettings.IdentifierCase.Lowercase:
                    baseApiName = char.ToLower(baseApiName[0]) + baseApiName.Substring(1);
                    break;
            }
        }

        return prefix + baseApiName;
    }
}
