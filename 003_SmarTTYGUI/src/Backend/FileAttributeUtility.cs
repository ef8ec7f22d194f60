using System;
using System.Text.RegularExpressions;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// Lists remote folders with "ls -l" and reads its lines into file entries.
	/// </summary>
	public static class FileAttributeUtility
	{
		static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";

		/// <summary>
		/// The command that lists the folder in the long format: with hidden entries (and "." and
		/// "..") when asked, following links to show what they point to, and the subfolders too
		/// when recursive.
		/// </summary>
		public static string GenerateLSCommand(string directory, bool includeHidden, bool followLinks, bool recursive)
		{
			string flags = "-l" + (includeHidden ? "a" : "") + (followLinks ? "L" : "") + (recursive ? "R" : "");
			return "LC_ALL=C ls " + flags + " " + Quote(string.IsNullOrEmpty(directory) ? "." : directory);
		}

		// permissions, links, owner, group, size, then the date (three fields) and the name.
		static readonly Regex LongListingLine = new Regex(@"^([\-dlcbps][rwxsStT\-]{9}[.+@]?)\s+\d+\s+\S+\s+\S+\s+(\d+)(?:,\s*\d+)?\s+\S+\s+\S+\s+\S+\s(.*)$");

		/// <summary>
		/// The entry of one line of "ls -l" output; an entry without a name for lines that list
		/// no file (such as "total 48").
		/// </summary>
		public static SSHClient.FileAttributes Parse(string line)
		{
			var result = new SSHClient.FileAttributes();
			if (string.IsNullOrEmpty(line))
				return result;
			var match = LongListingLine.Match(line.TrimEnd('\r'));
			if (!match.Success)
				return result;
			string permissions = match.Groups[1].Value;
			string name = match.Groups[3].Value;
			result.IsSymbolicLink = permissions[0] == 'l';
			if (result.IsSymbolicLink)
			{
				int arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
				if (arrow >= 0)
					name = name.Substring(0, arrow);
			}
			result.Name = name;
			result.IsDirectory = permissions[0] == 'd';
			long.TryParse(match.Groups[2].Value, out result.Length);
			return result;
		}

		/// <summary>The full path of an entry of the folder; ".." gives the folder above it.</summary>
		public static string JoinPath(string directory, string name) => UnixPath.Combine(directory, name).NormalizeRemotePath();
	}
}
