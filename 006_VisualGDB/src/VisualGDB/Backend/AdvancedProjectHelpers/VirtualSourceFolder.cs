using System;
using System.Collections.Generic;

namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	/// <summary>
	/// A folder of the project tree that exists only in the project settings: it groups files
	/// (kept as paths, not moved on disk) and may hold further virtual folders.
	/// </summary>
	public partial class VirtualSourceFolder
	{
		public string Name;
		public List<VirtualSourceFolder> Subfolders = new List<VirtualSourceFolder>();
		public List<string> Files = new List<string>();

		/// <summary>
		/// Derived folder types return their own type, so subfolders made by a folder match it.
		/// </summary>
		protected virtual VirtualSourceFolder CreateChildWithName(string name) => new VirtualSourceFolder { Name = name };

		/// <summary>
		/// Adds the files of this folder, then those of every subfolder, depth first.
		/// </summary>
		public void EnumerateFilesRecursively(List<string> result)
		{
			if (Files != null)
				result.AddRange(Files);
			if (Subfolders != null)
				foreach (var sub in Subfolders)
					sub?.EnumerateFilesRecursively(result);
		}

		/// <summary>
		/// Compares file paths ignoring case and the kind of slash, so "src/a.c" equals "SRC\a.c".
		/// </summary>
		public class PathComparer : IEqualityComparer<string>
		{
			public static readonly PathComparer Instance = new PathComparer();

			static string Normalize(string path) => path?.Replace('/', '\\');

			public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(Normalize(x), Normalize(y));

			public int GetHashCode(string path) => path == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Normalize(path));
		}
	}
}
