using System;
using System.Globalization;
using System.Text;

/// <summary>Turns backslash escape sequences in text into the characters they stand for.</summary>
internal static class StringEscaping
{
	/// <summary>Which escape sequences are decoded.</summary>
	public enum EscapingMode
	{
		/// <summary>Only \\ and \" (a backslash before anything else is kept).</summary>
		QuotesAndBackslashes,
		/// <summary>Every C escape: \n \r \t \0 \\ \" \' and \xNN.</summary>
		All,
	}

	public static string DecodeEscapeSequences(string text, EscapingMode mode)
	{
		if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0)
			return text;

		var result = new StringBuilder(text.Length);
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c != '\\' || i + 1 >= text.Length)
			{
				result.Append(c);
				continue;
			}

			char next = text[i + 1];
			if (next == '\\' || next == '"')
			{
				result.Append(next);
				i++;
				continue;
			}

			if (mode == EscapingMode.All)
			{
				switch (next)
				{
					case 'n': result.Append('\n'); i++; continue;
					case 'r': result.Append('\r'); i++; continue;
					case 't': result.Append('\t'); i++; continue;
					case '0': result.Append('\0'); i++; continue;
					case '\'': result.Append('\''); i++; continue;
					case 'x':
						if (i + 3 < text.Length && int.TryParse(text.Substring(i + 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
						{
							result.Append((char)code);
							i += 3;
							continue;
						}
						break;
				}
			}
			result.Append(c);
		}
		return result.ToString();
	}
}
