using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// The value of a Makefile variable as written after the assignment operator, e.g.
/// "main components/my\ lib". Words are separated by unescaped whitespace; a path with spaces is
/// one word with each space escaped as "\ ". The value is never changed in place: the editing
/// methods return a new value, so callers write <c>v.Content = v.Content.AddPaths(...)</c>.
/// </summary>
public struct ConfigContent
{
	/// <summary>The raw text of the value; null for a variable that has none.</summary>
	public readonly string Text;

	public ConfigContent(string rawText)
	{
		Text = rawText;
	}

	/// <summary>The text as it is, e.g. a project name.</summary>
	public static ConfigContent FromString(string text) => new ConfigContent(text);

	/// <summary>Words joined with single spaces; the words are not escaped.</summary>
	public static ConfigContent FromWords(IEnumerable<string> words) => new ConfigContent(string.Join(" ", (words ?? new string[0]).Where(w => !string.IsNullOrEmpty(w))));

	/// <summary>Paths with their spaces escaped, joined with single spaces. Null and empty paths are left out.</summary>
	public static ConfigContent FromPaths(IEnumerable<string> paths) => FromWords((paths ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)).Select(EscapePath));

	/// <summary><paramref name="content"/> with the paths it does not list yet appended.</summary>
	public static ConfigContent Combine(ConfigContent content, IEnumerable<string> paths) => content.AddPaths(paths);

	/// <summary>
	/// The words of the value in order. Escaped characters stay escaped, and a backslash at the
	/// end of a line (a continuation) counts as whitespace.
	/// </summary>
	public string[] GetWords()
	{
		List<string> words = new List<string>();
		if (Text == null)
		{
			return words.ToArray();
		}
		StringBuilder word = new StringBuilder();
		for (int i = 0; i < Text.Length; i++)
		{
			char c = Text[i];
			if (c == '\\' && i + 1 < Text.Length && Text[i + 1] != '\r' && Text[i + 1] != '\n')
			{
				word.Append(c).Append(Text[++i]);
			}
			else if (char.IsWhiteSpace(c) || c == '\\')
			{
				if (word.Length > 0)
				{
					words.Add(word.ToString());
					word.Clear();
				}
			}
			else
			{
				word.Append(c);
			}
		}
		if (word.Length > 0)
		{
			words.Add(word.ToString());
		}
		return words.ToArray();
	}

	/// <summary>The words read as paths: "\ " becomes a space.</summary>
	public string[] ToPaths() => GetWords().Select(UnescapePath).ToArray();

	/// <summary>A value with <paramref name="words"/> appended after the existing text.</summary>
	public ConfigContent AppendWords(IEnumerable<string> words) => FromWords(GetWords().Concat(words ?? new string[0]));

	/// <summary>
	/// A value with the paths that are not listed yet appended; a path listed with or without a
	/// trailing slash counts as listed.
	/// </summary>
	public ConfigContent AddPaths(IEnumerable<string> paths)
	{
		List<string> result = ToPaths().ToList();
		HashSet<string> known = new HashSet<string>(result.Select(NormalizeForComparison));
		foreach (string path in paths ?? new string[0])
		{
			if (!string.IsNullOrEmpty(path) && known.Add(NormalizeForComparison(path)))
			{
				result.Add(path);
			}
		}
		return FromPaths(result);
	}

	/// <summary>A value without the given paths (compared as in <see cref="AddPaths"/>).</summary>
	public ConfigContent RemovePaths(IEnumerable<string> paths)
	{
		HashSet<string> removed = new HashSet<string>((paths ?? new string[0]).Where(p => p != null).Select(NormalizeForComparison));
		return FromPaths(ToPaths().Where(p => !removed.Contains(NormalizeForComparison(p))));
	}

	public override string ToString() => Text ?? "";

	private static string EscapePath(string path) => path.Replace(" ", "\\ ");

	private static string UnescapePath(string word) => word.Replace("\\ ", " ");

	private static string NormalizeForComparison(string path) => path.Replace('\\', '/').TrimEnd('/');
}
