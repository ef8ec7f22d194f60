using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Code tags of integration tests: a test step names a line of a source file by a tag written in
/// a comment on that line, "//@tag Name", rather than by its number, so the steps survive edits
/// of the file.
/// </summary>
public static class CommandLog2
{
	/// <summary>Where a tag was found: the file and the one-based line of the tag's comment. FilePath is null when the tag was not found.</summary>
	public struct CodeTagLocation
	{
		public string FilePath;
		public int Line;
		public string TagName;

		public string File => FilePath;

		public override string ToString() => FilePath == null ? "(not found)" : FilePath + ":" + Line;
	}

	/// <summary>
	/// The tags of the source files read so far, by file. A file is read once and kept until it
	/// is closed (for example before the user adds a tag to it).
	/// </summary>
	public class TagDatabase
	{
		static readonly Regex TagPattern = new Regex(@"//\s*@tag\s+([A-Za-z_][\w\.\-]*)");

		readonly Dictionary<string, Dictionary<string, int>> _TagsByFile = new Dictionary<string, Dictionary<string, int>>(StringComparer.InvariantCultureIgnoreCase);

		Dictionary<string, int> GetTags(string file)
		{
			string key = Path.GetFullPath(file);
			Dictionary<string, int> tags;
			lock (_TagsByFile)
			{
				if (_TagsByFile.TryGetValue(key, out tags))
					return tags;
			}

			tags = new Dictionary<string, int>();
			if (System.IO.File.Exists(key))
			{
				string[] lines = System.IO.File.ReadAllLines(key);
				for (int i = 0; i < lines.Length; i++)
				{
					var m = TagPattern.Match(lines[i]);
					// The first line carrying a name wins when a name is repeated.
					if (m.Success && !tags.ContainsKey(m.Groups[1].Value))
						tags[m.Groups[1].Value] = i + 1;
				}
			}

			lock (_TagsByFile)
				_TagsByFile[key] = tags;
			return tags;
		}

		/// <summary>The location of tag <paramref name="tagName"/> in <paramref name="file"/>; FilePath is null when the file has no such tag.</summary>
		public CodeTagLocation FindTag(string file, string tagName)
		{
			int line;
			if (file != null && tagName != null && GetTags(file).TryGetValue(tagName, out line))
				return new CodeTagLocation { FilePath = file, Line = line, TagName = tagName };
			return default(CodeTagLocation);
		}

		public CodeTagLocation FindRanges(string file, string tagName) => FindTag(file, tagName);

		/// <summary>Forgets what was read from <paramref name="file"/>, so that it is read again on the next lookup.</summary>
		public void CloseFile(string file)
		{
			if (file == null)
				return;
			lock (_TagsByFile)
				_TagsByFile.Remove(Path.GetFullPath(file));
		}
	}
}
