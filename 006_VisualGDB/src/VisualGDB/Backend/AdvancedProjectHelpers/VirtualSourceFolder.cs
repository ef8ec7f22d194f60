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
		/// The subfolder at a path of folder names separated by '\' or '/' (as CMake source groups
		/// name them, e.g. "Source Files\Drivers"), made where missing; this folder itself for an
		/// empty or null path. Names are matched ignoring case.
		/// </summary>
		public VirtualSourceFolder CreateFolderRecursively(string path)
		{
			VirtualSourceFolder folder = this;
			foreach (string name in (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (folder.Subfolders == null)
					folder.Subfolders = new List<VirtualSourceFolder>();

				VirtualSourceFolder next = null;
				foreach (var sub in folder.Subfolders)
				{
					if (sub != null && string.Equals(sub.Name, name, StringComparison.OrdinalIgnoreCase))
					{
						next = sub;
						break;
					}
				}

				if (next == null)
				{
					next = folder.CreateChildWithName(name);
					folder.Subfolders.Add(next);
				}
				folder = next;
			}
			return folder;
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
