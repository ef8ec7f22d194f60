using System.IO;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// A header that an #include names but the include directories do not provide.
	/// </summary>
	public class MissingHeaderFile
	{
		public class FileInclusionPoint
		{
			public string File { get; }
			public int ZeroBasedLine { get; }

			public FileInclusionPoint(string file, int zeroBasedLine)
			{
				File = file;
				ZeroBasedLine = zeroBasedLine;
			}
		}

		/// <summary>
		/// The name as written in the #include, such as "sys/types.h".
		/// </summary>
		public string Name { get; }
		/// <summary>
		/// Where the header was found after all, or null while it is still missing.
		/// </summary>
		public string ResolvedPath { get; }
		public FileInclusionPoint InclusionPoint { get; }
		/// <summary>
		/// The record this entry was built from, so a refresh can tell whether it changed.
		/// </summary>
		public object Key { get; }

		public MissingHeaderFile(string name, string resolvedPath, FileInclusionPoint inclusionPoint, object key = null)
		{
			Name = name;
			ResolvedPath = resolvedPath;
			InclusionPoint = inclusionPoint;
			Key = key;
		}

		/// <summary>
		/// True when the header exists under dir with its full include name, so that adding dir to
		/// the include directories resolves it.
		/// </summary>
		public bool MatchesDirectory(string dir)
		{
			if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(Name))
				return false;
			return File.Exists(Path.Combine(dir, Name));
		}
	}
}
