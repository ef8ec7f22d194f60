using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Formats byte counts and counted nouns, parses sizes, and splits strings and command lines.
	/// </summary>
	public static class SizeFormatter
	{
		static readonly string[] Prefixes = { "", "K", "M", "G", "T" };

		/// <summary>
		/// "512 ", "1.5 KB", "12 MB"...: 1024-based, one decimal below 10, none above, with
		/// <paramref name="appendBytes"/> a "B" after the prefix. Without it the text is exact, as a
		/// linker script's LENGTH needs it: the largest prefix that divides the size ("1536 K", "100000 ").
		/// </summary>
		public static string FormatSize(long size, bool appendBytes)
		{
			string sign = size < 0 ? "-" : "";
			double value = Math.Abs((double)size);
			int prefix = 0;
			while (value >= 1024 && prefix < Prefixes.Length - 1 && (appendBytes || value % 1024 == 0))
			{
				value /= 1024;
				prefix++;
			}
			string number = prefix == 0 || value >= 10 ? Math.Round(value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.#", CultureInfo.InvariantCulture);
			return sign + number + " " + Prefixes[prefix] + (appendBytes ? "B" : "");
		}

		public static string FormatSizeWithSuffix(long size, bool appendBytes) => FormatSize(size, appendBytes);
		public static string ToHumanFriendlySize(long size, bool appendBytes) => FormatSize(size, appendBytes);
		public static string FormatByteCountWithLengthSuffix(long size, bool appendBytes) => FormatSize(size, appendBytes);
		public static string FormatByteCount(long size) => FormatSize(size, true);
		/// <summary>Like FormatSize, but in steps of 1000 ("1.5 k", "12 M"), as SI prefixes go.</summary>
		public static string FormatFloatingPointNumberWithSIPrefix(double value, bool appendBytes)
		{
			string[] prefixes = { "", "k", "M", "G", "T" };
			string sign = value < 0 ? "-" : "";
			value = Math.Abs(value);
			int prefix = 0;
			while (value >= 1000 && prefix < prefixes.Length - 1)
			{
				value /= 1000;
				prefix++;
			}
			string number = value >= 10 ? Math.Round(value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.#", CultureInfo.InvariantCulture);
			return sign + number + " " + prefixes[prefix] + (appendBytes ? "B" : "");
		}

		/// <summary>
		/// Reads "0x1000" (hex) or "4096" / "64K" / "1M" (decimal with a 1024-based suffix).
		/// False for empty or malformed text.
		/// </summary>
		public static bool TryParse(string text, out ulong value)
		{
			value = 0;
			text = text?.Trim();
			if (string.IsNullOrEmpty(text))
				return false;
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return ulong.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
			int shift = 0;
			switch (char.ToUpperInvariant(text[text.Length - 1]))
			{
				case 'K': shift = 10; break;
				case 'M': shift = 20; break;
				case 'G': shift = 30; break;
			}
			if (shift != 0)
				text = text.Substring(0, text.Length - 1);
			if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
				return false;
			value <<= shift;
			return true;
		}

		/// <summary>
		/// The number at the start of the text, read as TryParse does ("0x8000", "4096", "64K"); what
		/// follows the first white space (as in gdb's "0x8000 &lt;main&gt;") is ignored. Null when there is none.
		/// </summary>
		public static ulong? ParseNumber(string text)
		{
			string first = text?.Trim().Split(new[] { ' ', '\t' }, 2)[0];
			ulong value;
			return TryParse(first, out value) ? value : (ulong?)null;
		}

		public static ulong? TryParseByteSize(this string text) => ParseNumber(text);

		public static string RemoveAllChars(string text, char c, string defaultValue) => text == null ? defaultValue : text.Replace(c.ToString(), "");

		/// <summary>"MaxItemCount" or "Max_item_count" gives "Max item count".</summary>
		public static string MakeFriendlyName(string name)
		{
			if (string.IsNullOrEmpty(name))
				return name;
			var sb = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				if (c == '_')
					c = ' ';
				else if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]) && name[i - 1] != '_')
					sb.Append(' ');
				sb.Append(i > 0 && char.IsUpper(c) && (i + 1 >= name.Length || !char.IsUpper(name[i + 1])) ? char.ToLowerInvariant(c) : c);
			}
			return sb.ToString();
		}

		/// <summary>Hex text with or without "0x"; null when empty or not hex.</summary>
		public static long? FromHexInvariant(string text)
		{
			text = text?.Trim();
			if (text != null && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				text = text.Substring(2);
			long value;
			if (string.IsNullOrEmpty(text) || !long.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
				return null;
			return value;
		}

		/// <summary>"1 file", "3 files"; with <paramref name="noForZero"/> a zero count reads "no files".</summary>
		public static string Pluralize(long count, string noun, bool noForZero)
		{
			string number = count == 0 && noForZero ? "no" : count.ToString(CultureInfo.InvariantCulture);
			return number + " " + noun + (count == 1 ? "" : "s");
		}

		public static string FormatCount(long count, string noun, bool noForZero) => Pluralize(count, noun, noForZero);

		/// <summary>Splits at the first <paramref name="separator"/>; without one the defaults are returned.</summary>
		public static KeyValuePair<string, string> SplitString(string text, char separator, string defaultKey, string defaultValue)
		{
			int idx = text == null ? -1 : text.IndexOf(separator);
			if (idx < 0)
				return new KeyValuePair<string, string>(defaultKey, defaultValue);
			return new KeyValuePair<string, string>(text.Substring(0, idx), text.Substring(idx + 1));
		}

		public static KeyValuePair<string, string> SplitPair(string text, char separator, string defaultKey, string defaultValue) => SplitString(text, separator, defaultKey, defaultValue);
		public static KeyValuePair<string, string> SplitOnce(string text, char separator, string defaultKey, string defaultValue) => SplitString(text, separator, defaultKey, defaultValue);
		public static KeyValuePair<string, string> SplitAtFirst(string text, char separator, string defaultKey, string defaultValue) => SplitString(text, separator, defaultKey, defaultValue);
		public static KeyValuePair<string, string> SplitIntoKeyAndValue(string text, char separator, string defaultKey, string defaultValue) => SplitString(text, separator, defaultKey, defaultValue);
		public static KeyValuePair<string, string> SplitKeyValue(string text, char separator, string defaultKey, string defaultValue) => SplitString(text, separator, defaultKey, defaultValue);
		public static KeyValuePair<string, string> SplitInHalfAtChar(string text, char separator, string defaultKey, string defaultValue) => SplitString(text, separator, defaultKey, defaultValue);
		public static KeyValuePair<string, string> Split2(string text, char separator, string defaultKey, string defaultValue) => SplitString(text, separator, defaultKey, defaultValue);

		/// <summary>The text before the first <paramref name="separator"/>, or the default without one.</summary>
		public static string TakeBeforeFirst(string text, char separator, string defaultValue) => SplitString(text, separator, defaultValue, null).Key;
		public static string SubstringBefore(string text, char separator, string defaultValue) => TakeBeforeFirst(text, separator, defaultValue);
		public static string GetPartBeforeChar(string text, char separator, string defaultValue) => TakeBeforeFirst(text, separator, defaultValue);
		public static string GetFirstWord(string text, char separator, string defaultValue) => TakeBeforeFirst(text, separator, defaultValue);

		/// <summary>The text after the first <paramref name="separator"/>, or the default without one.</summary>
		public static string GetRemainder(string text, char separator, string defaultValue) => SplitString(text, separator, null, defaultValue).Value;

		/// <summary>The text after the last <paramref name="separator"/>, or the default without one.</summary>
		public static string GetLastToken(string text, char separator, string defaultValue)
		{
			int idx = text == null ? -1 : text.LastIndexOf(separator);
			return idx < 0 ? defaultValue : text.Substring(idx + 1);
		}

		public static string GetExtension(string text, char separator, string defaultValue) => GetLastToken(text, separator, defaultValue);

		/// <summary>The leading spaces and tabs of a line; "" for null.</summary>
		public static string ExtractIndentation(string line)
		{
			if (line == null)
				return "";
			int n = 0;
			while (n < line.Length && (line[n] == ' ' || line[n] == '\t'))
				n++;
			return line.Substring(0, n);
		}

		/// <summary>Joins the non-empty parts; null for a null list.</summary>
		public static string Join(string separator, IEnumerable<string> parts) => parts == null ? null : string.Join(separator, parts.Where(p => !string.IsNullOrEmpty(p)));
		public static string Merge(string separator, IEnumerable<string> parts) => Join(separator, parts);
		public static string Concatenate(string separator, IEnumerable<string> parts) => Join(separator, parts);

		/// <summary>Splits at white space outside double quotes; the quotes stay in the parts.</summary>
		/// <summary>
		/// Expands the {name} and {name<paramref name="formatSeparator"/>format} placeholders of a
		/// template with the values the evaluator gives for them (format is null when the
		/// placeholder has none); "{{" and "}}" stand for literal braces. An unterminated
		/// placeholder is kept as it is.
		/// </summary>
		public static string Expand(string template, Func<string, string, string> evaluator, char formatSeparator)
		{
			if (template == null)
				return null;
			var result = new StringBuilder();
			for (int i = 0; i < template.Length; i++)
			{
				char c = template[i];
				if ((c == '{' || c == '}') && i + 1 < template.Length && template[i + 1] == c)
				{
					result.Append(c);
					i++;
					continue;
				}
				if (c != '{')
				{
					result.Append(c);
					continue;
				}
				int end = template.IndexOf('}', i + 1);
				if (end < 0)
				{
					result.Append(template, i, template.Length - i);
					break;
				}
				string body = template.Substring(i + 1, end - i - 1);
				int sep = body.IndexOf(formatSeparator);
				string name = sep < 0 ? body : body.Substring(0, sep);
				string format = sep < 0 ? null : body.Substring(sep + 1);
				result.Append(evaluator(name, format));
				i = end;
			}
			return result.ToString();
		}

		public static string[] SplitCommandLine(string commandLine)
		{
			var result = new List<string>();
			var current = new StringBuilder();
			bool quoted = false, any = false;
			foreach (char c in commandLine ?? "")
			{
				if (c == '"')
					quoted = !quoted;
				else if (!quoted && char.IsWhiteSpace(c))
				{
					if (any)
						result.Add(current.ToString());
					current.Clear();
					any = false;
					continue;
				}
				current.Append(c);
				any = true;
			}
			if (any)
				result.Add(current.ToString());
			return result.ToArray();
		}

		public static List<string> SplitArguments(string arguments) => SplitCommandLine(arguments).Select(Unquote).ToList();

		public class ParsedCommand
		{
			/// <summary>The first word, without quotes.</summary>
			public string Command;
			/// <summary>The rest of the line as written.</summary>
			public string Arguments;

			/// <summary>The program the line runs (the same as Command).</summary>
			public string Program => Command;
		}

		/// <summary>The line split into its program (unquoted) and the rest of the line.</summary>
		public static ParsedCommand UnquoteAndSplitCommandLine(string commandLine) => ParseCommandLine(commandLine);

		public static ParsedCommand ParseCommandLine(string commandLine)
		{
			string first = SplitCommandLine(commandLine).FirstOrDefault();
			if (first == null)
				return new ParsedCommand { Command = "", Arguments = "" };
			string trimmed = commandLine.TrimStart();
			return new ParsedCommand { Command = Unquote(first), Arguments = trimmed.Substring(first.Length).Trim() };
		}

		/// <summary>
		/// Reads a C string literal that starts with '"' (as gdb prints them) up to its closing quote,
		/// turning \n, \t, \r, \\, \" and octal \ooo escapes into their characters. Text that does not
		/// start with a quote is returned as it is.
		/// </summary>
		public static string ParseCString(string text)
		{
			if (string.IsNullOrEmpty(text) || text[0] != '"')
				return text;
			var sb = new StringBuilder();
			for (int i = 1; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '"')
					break;
				if (c != '\\' || i + 1 >= text.Length)
				{
					sb.Append(c);
					continue;
				}
				c = text[++i];
				switch (c)
				{
					case 'n': sb.Append('\n'); break;
					case 't': sb.Append('\t'); break;
					case 'r': sb.Append('\r'); break;
					default:
						if (c >= '0' && c <= '7')
						{
							int value = 0, digits = 0;
							for (; digits < 3 && i < text.Length && text[i] >= '0' && text[i] <= '7'; digits++, i++)
								value = value * 8 + (text[i] - '0');
							i--;
							sb.Append((char)value);
						}
						else
							sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}

		/// <summary>Drops the double quotes in the text; "a b" and a" "b both give a b.</summary>
		public static string Unquote(string text) => text?.Replace("\"", "");

		/// <summary>A command-line argument without its quotes and surrounding whitespace.</summary>
		public static string ToStrippedText(string text) => Unquote(text)?.Trim();

		/// <summary>Puts the text in double quotes when it holds white space or is empty.</summary>
		public static string QuoteArgument(string text)
		{
			if (text == null)
				return null;
			if (text.Length > 0 && !text.Any(char.IsWhiteSpace))
				return text;
			return "\"" + text + "\"";
		}

		public static string Quote(string text) => QuoteArgument(text);

		/// <summary>The positions of every <paramref name="c"/> in the text, first to last; none for null.</summary>
		public static IEnumerable<int> IndexesOf(string text, char c)
		{
			for (int i = text == null ? -1 : text.IndexOf(c); i >= 0; i = text.IndexOf(c, i + 1))
				yield return i;
		}

		public enum HexOptions
		{
			/// <summary>"0x" and lower-case digits, e.g. "0x9000".</summary>
			Default,
		}

		/// <summary>The value as hex text in the invariant culture; the reverse of <see cref="FromHexInvariant"/>.</summary>
		public static string ToHexInvariant(ulong value, HexOptions options) => "0x" + value.ToString("x", CultureInfo.InvariantCulture);

		/// <summary>A NUL-terminated string stored in the data from <paramref name="offset"/>; without a NUL it runs to the end.</summary>
		public static string ReadUtf8String(byte[] data, int offset, Encoding encoding)
		{
			int end = Array.IndexOf(data, (byte)0, offset);
			return (encoding ?? Encoding.UTF8).GetString(data, offset, (end < 0 ? data.Length : end) - offset);
		}
	}
}
