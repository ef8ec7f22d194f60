using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// A KnownToolchains.xml rule that finds toolchain folders by a path mask, where any component
	/// may hold '*' or '?' (e.g. C:\SysGCC\*\arm-eabi). A folder counts only when ValidityTestFile,
	/// relative to it, exists; with no test file every matching folder counts.
	/// </summary>
	public class ToolchainDetectionRule
	{
		public string DirectoryMask;
		public string ValidityTestFile;

		public IEnumerable<string> Detect()
		{
			if (string.IsNullOrEmpty(DirectoryMask))
				return new string[0];

			var parts = DirectoryMask.Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
			// The root keeps its separator: "C:\" for a drive, "/" or "\\server" otherwise.
			string first = parts[0];
			if (first.EndsWith(":"))
				first += Path.DirectorySeparatorChar;
			else if (DirectoryMask.StartsWith("\\\\") || DirectoryMask.StartsWith("//"))
				first = "\\\\" + first;
			else if (DirectoryMask[0] == '/' || DirectoryMask[0] == '\\')
				first = Path.DirectorySeparatorChar + first;

			IEnumerable<string> found = new[] { first };
			foreach (var part in parts.Skip(1))
			{
				if (part.IndexOfAny(new[] { '*', '?' }) == -1)
					found = found.Select(d => Path.Combine(d, part)).Where(Directory.Exists).ToList();
				else
					found = found.SelectMany(d => Directory.GetDirectories(d, part)).ToList();
			}

			return found.Where(d => Directory.Exists(d) && (string.IsNullOrEmpty(ValidityTestFile) || File.Exists(Path.Combine(d, ValidityTestFile)))).ToList();
		}
	}
}
