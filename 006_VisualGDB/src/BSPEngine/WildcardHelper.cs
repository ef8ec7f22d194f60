using System.Text.RegularExpressions;

namespace BSPEngine
{
	/// <summary>
	/// File masks ("*.h", "res_??.bin") as regular expressions that match a whole name.
	/// </summary>
	public static class WildcardHelper
	{
		/// <summary>
		/// '*' matches any run of characters and '?' any one character; everything else matches
		/// itself. With ignoreCase the pattern ignores case. An empty or missing mask gives null.
		/// </summary>
		public static Regex WildcardToRegex(string mask, bool ignoreCase)
		{
			if (string.IsNullOrEmpty(mask))
				return null;
			string pattern = "^" + Regex.Escape(mask.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
			return new Regex(pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
		}
	}
}
