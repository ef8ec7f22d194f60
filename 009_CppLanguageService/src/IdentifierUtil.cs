/*
 * Normalizes identifier spellings by stripping a run of leading underscores ("__x" becomes "x") or
 * a one-letter prefix with underscore ("m_count" becomes "count"). It compares names while
 * ignoring those prefixes, underscores and case. It also builds names with a chosen first-letter
 * case and a given prefix.
 */
using System;
using ZalmeZa;

static class IdentifierUtil
{
	public static string StripPrefix(string name)
	{
		if (string.IsNullOrEmpty(name))
			return "";
		if (name[0] == '_')
			return name.TrimStart('_');
		if (name.Length >= 3 && name[1] == '_')
			return name.Substring(2);
		return name;
	}

	/// <summary>
	/// For example, "m_itemCount" and "item_count" compare equal, since both reduce to "itemcount".
	/// </summary>
	public static bool NamesEqual(string a, string b)
	{
		a = IdentifierUtil.StripPrefix(a);
		b = IdentifierUtil.StripPrefix(b);
		a = a.Replace("_", "");
		b = b.Replace("_", "");
		return System.StringComparer.InvariantCultureIgnoreCase.Compare(a, b) == 0;

	}
	public static string ApplyIdentifierCase(string s, string underscorePrefix, CppLanguageService.CppLanguageServiceSettings.IdentifierCase how, bool removeSeparator)
	{
		if (removeSeparator)
			s = StripPrefix(s);
		if (s.Length > 0)
			switch (how)
			{
				case CppLanguageService.CppLanguageServiceSettings.IdentifierCase.Uppercase:
					s = char.ToUpper(s[0]) + s.Substring(1);
					break;
				case CppLanguageService.CppLanguageServiceSettings.IdentifierCase.Lowercase:
					s = char.ToLower(s[0]) + s.Substring(1);
					break;
			}
		return underscorePrefix + s;

	}
}
