using System.Collections.Generic;

/// <summary>
/// Reads single lines of a KConfig configuration file (sdkconfig, .config) without loading the
/// option definitions.
/// </summary>
public static class KConfigValueCollection
{
	const string NotSetSuffix = " is not set";

	/// <summary>
	/// "CONFIG_NAME=value" gives (NAME, value) with the value as written (strings keep their
	/// quotes); "# CONFIG_NAME is not set" gives (NAME, "n"); any other line gives a pair with a
	/// null key.
	/// </summary>
	public static KeyValuePair<string, string> ParseLine(string line)
	{
		string text = line?.Trim() ?? "";
		string prefix = KConfigWithValues.OptionPrefix;
		if (text.StartsWith("# " + prefix) && text.EndsWith(NotSetSuffix))
		{
			string name = text.Substring(2 + prefix.Length, text.Length - 2 - prefix.Length - NotSetSuffix.Length).Trim();
			return name == "" ? default(KeyValuePair<string, string>) : new KeyValuePair<string, string>(name, "n");
		}
		if (text.StartsWith(prefix))
		{
			int idx = text.IndexOf('=');
			if (idx == -1)
				return default(KeyValuePair<string, string>);
			string name = text.Substring(prefix.Length, idx - prefix.Length).Trim();
			return name == "" ? default(KeyValuePair<string, string>) : new KeyValuePair<string, string>(name, text.Substring(idx + 1).Trim());
		}
		return default(KeyValuePair<string, string>);
	}

	/// <summary>
	/// The line that sets option <paramref name="name"/> (without the CONFIG_ prefix) to
	/// <paramref name="value"/>; "n" or null gives the "is not set" form.
	/// </summary>
	public static string FormatLine(string name, string value)
	{
		string prefix = KConfigWithValues.OptionPrefix;
		if (value == null || value == "n")
			return "# " + prefix + name + NotSetSuffix;
		return prefix + name + "=" + value;
	}
}
