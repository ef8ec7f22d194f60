namespace SmarTTY.GUI
{
	/// <summary>
	/// Paths of the remote (UNIX) machine, which use '/' whatever this computer uses.
	/// </summary>
	public static class UnixPath
	{
		/// <summary>The last part of the path ("c" of "/a/b/c"; the path itself when it has no '/').</summary>
		public static string GetFileName(string path)
		{
			if (path == null)
				return null;
			string trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
			int slash = trimmed.LastIndexOf('/');
			return slash < 0 ? trimmed : trimmed.Substring(slash + 1);
		}

		/// <summary>The folder of the path ("/a/b" of "/a/b/c", "/" of "/a"); null when it has no '/'.</summary>
		public static string GetDirectoryName(string path)
		{
			if (path == null)
				return null;
			string trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
			int slash = trimmed.LastIndexOf('/');
			if (slash < 0)
				return null;
			return slash == 0 ? "/" : trimmed.Substring(0, slash);
		}

		/// <summary>The same as GetDirectoryName: the folder a full file name is in.</summary>
		public static string FullNameToPath(this string path) => GetDirectoryName(path);

		/// <summary>
		/// The path without repeated or trailing slashes and without "." parts, ".." taking away the
		/// part before it ("/a//b/./c/../d/" becomes "/a/b/d").
		/// </summary>
		public static string NormalizeRemotePath(this string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			bool absolute = path.StartsWith("/");
			var parts = new System.Collections.Generic.List<string>();
			foreach (var part in path.Split('/'))
			{
				if (part.Length == 0 || part == ".")
					continue;
				if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
					parts.RemoveAt(parts.Count - 1);
				else if (part != ".." || !absolute)
					parts.Add(part);
			}
			string result = string.Join("/", parts);
			return absolute ? "/" + result : (result.Length == 0 ? "." : result);
		}

		/// <summary>Joins a folder and a name with one '/' between them.</summary>
		public static string Combine(string directory, string name)
		{
			if (string.IsNullOrEmpty(directory))
				return name;
			if (string.IsNullOrEmpty(name))
				return directory;
			if (name.StartsWith("/"))
				return name;
			return directory.TrimEnd('/') + "/" + name;
		}
	}
}
