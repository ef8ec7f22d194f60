/// <summary>
/// Reads the lines of a KConfig configuration file (a kernel ".config", an ESP-IDF "sdkconfig")
/// one at a time: "CONFIG_NAME=value" sets an option, "# CONFIG_NAME is not set" clears it, and
/// every other line (comments, blank lines) names no option.
/// </summary>
public static class KConfigValueCollection
{
	public const string OptionPrefix = "CONFIG_";
	const string NotSetSuffix = " is not set";

	/// <summary>
	/// One line of the file: Key is the option's name without the CONFIG_ prefix (null for a line
	/// that names no option), Value the text after '=' as written (null for an option that is not
	/// set).
	/// </summary>
	public struct Line
	{
		public string Key;
		public string Value;
		public string Text;

		/// <summary>
		/// The line setting the same option to <paramref name="newValue"/>; null gives the
		/// "is not set" form.
		/// </summary>
		public string FormatWithNewValue(string newValue)
		{
			if (Key == null)
				return Text;
			if (newValue == null)
				return "# " + OptionPrefix + Key + NotSetSuffix;
			return OptionPrefix + Key + "=" + newValue;
		}

		public override string ToString() => Text;
	}

	public static Line ParseLine(string text)
	{
		Line line = new Line { Text = text };
		string trimmed = text?.Trim();
		if (string.IsNullOrEmpty(trimmed))
			return line;

		if (trimmed.StartsWith("# " + OptionPrefix) && trimmed.EndsWith(NotSetSuffix))
		{
			string name = trimmed.Substring(2 + OptionPrefix.Length, trimmed.Length - 2 - OptionPrefix.Length - NotSetSuffix.Length).Trim();
			if (name != "")
				line.Key = name;
		}
		else if (trimmed.StartsWith(OptionPrefix))
		{
			int idx = trimmed.IndexOf('=');
			if (idx > OptionPrefix.Length)
			{
				line.Key = trimmed.Substring(OptionPrefix.Length, idx - OptionPrefix.Length).Trim();
				line.Value = trimmed.Substring(idx + 1).Trim();
			}
		}
		return line;
	}
}
