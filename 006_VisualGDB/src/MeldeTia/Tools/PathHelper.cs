using System;
using System.Linq;
using System.Text;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Path helpers for local (Windows) and remote (Unix) paths; string work only, as in
	/// PathUtils. The *Unix* members always give '/' separators.
	/// </summary>
	public static class PathHelper
	{
		static readonly char[] Separators = { '\\', '/' };

		public static string GetFileName(string path) => PathUtils.GetFileName(path);
		public static string GetName(string path) => PathUtils.GetFileName(path);
		public static string GetLeafFileName(string path) => PathUtils.GetFileName(path);
		public static string FileName(string path) => PathUtils.GetFileName(path);
		public static string GetFilePath(string path) => PathUtils.GetDirectoryName(path);
		public static string TrimFileName(string path) => PathUtils.GetDirectoryName(path);
		public static string TrimLastComponent(string path) => GetParentPath(path);
		public static string GetSiblingPath(string path, string name) => ReplaceFileName(path, name);
		public static string GetCanonicalPath(string path) => PathUtils.NormalizeForComparison(path);
		public static string NormalizeForDictionaryKey(string path) => PathUtils.NormalizeForComparison(path);
		public static string MakeSafeVariableName(string name) => PathUtils.MakeValidName(name, PathUtils.NameKind.Identifier);
		public static string AddSuffix(string path, string suffix) => path + suffix;

		/// <summary>Escapes spaces with a backslash, as gdb's command line wants for file names.</summary>
		public static string EscapeSpaces(string path) => path?.Replace(" ", "\\ ");

		/// <summary>The last component of a repository URL without a ".git" ending: "https://host/x/repo.git/" gives "repo".</summary>
		public static string GetRepositoryNameFromURL(string url)
		{
			string name = PathUtils.GetFileName(url?.TrimEnd('/', '\\'));
			return name != null && name.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
		}
		public static string GetLastComponent(string path) => PathUtils.GetLastPathComponent(path);
		public static string GetLastPathComponent(string path) => PathUtils.GetLastPathComponent(path);
		public static string GetDirectoryName(string path) => PathUtils.GetDirectoryName(path);
		public static string GetParentDirectory(string path) => PathUtils.GetParentDirectoryPath(path);
		public static string GetDirectory(string path) => PathUtils.GetDirectoryName(path);

		/// <summary>The normalized path; nothing is looked up on disk.</summary>
		public static string GetFullPath(string path) => PathUtils.NormalizePath(path);
		public static string GetShortestFormForDisplay(string path) => PathUtils.NormalizePath(path);

		/// <summary>The part before the last separator; "" when there is none or only the root is left, so that parent + "/" + name rebuilds a path.</summary>
		public static string GetParentPath(string path)
		{
			if (path == null)
				return null;
			int idx = path.LastIndexOfAny(Separators);
			return idx < 0 ? "" : path.Substring(0, idx);
		}

		/// <summary>The parent of a relative Unix path: "a/b/c" gives "a/b", "a" gives "".</summary>
		public static string GetParentDirectoryForUnixRelativePath(string path) => GetParentPath(ToUnixPath(path));

		public static string GetFileNameWithoutExtension(string path)
		{
			string name = GetFileName(path);
			int idx = name?.LastIndexOf('.') ?? -1;
			return idx <= 0 ? name : name.Substring(0, idx);
		}

		/// <summary>The extension with its dot (".c"), "" when the file name has none.</summary>
		public static string GetExtension(string path)
		{
			string name = GetFileName(path);
			if (name == null)
				return null;
			int idx = name.LastIndexOf('.');
			return idx < 0 ? "" : name.Substring(idx);
		}

		/// <summary>Replaces the extension of the file name (or adds one); <paramref name="extension"/> starts with a dot.</summary>
		public static string ChangeExtension(string path, string extension)
		{
			if (path == null)
				return null;
			int idx = path.LastIndexOf('.');
			if (idx <= path.LastIndexOfAny(Separators))
				return path + extension;
			return path.Substring(0, idx) + extension;
		}

		static readonly string[] KnownExtensions = { ".gcda", ".gcno", ".o", ".obj" };

		/// <summary>Swaps the extension when it is one of the build-output ones (.gcda, .gcno, .o, .obj); any other name gets the new extension added.</summary>
		public static string ChangeExtensionFromKnownSet(string path, string extension)
		{
			string known = KnownExtensions.FirstOrDefault(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));
			return (known == null ? path : path.Substring(0, path.Length - known.Length)) + extension;
		}

		/// <summary>The form used to compare names: trimmed, lower case.</summary>
		public static string NormalizeName(string name) => name?.Trim().ToLowerInvariant();

		/// <summary>Replaces the file name at the end of <paramref name="path"/>, keeping its directory.</summary>
		public static string ReplaceFileName(string path, string newName)
		{
			int idx = path?.LastIndexOfAny(Separators) ?? -1;
			return idx < 0 ? newName : path.Substring(0, idx + 1) + newName;
		}

		/// <summary>
		/// A long path split into lines for a message box: a line ends after a separator once it
		/// has reached the given length, so no component is cut in two.
		/// </summary>
		public static string BreakIntoLines(string path, int maxLineLength = 60)
		{
			if (path == null || path.Length <= maxLineLength)
				return path;
			var result = new StringBuilder();
			int lineLength = 0;
			foreach (char c in path)
			{
				result.Append(c);
				lineLength++;
				if (lineLength >= maxLineLength && Array.IndexOf(Separators, c) >= 0)
				{
					result.Append(Environment.NewLine);
					lineLength = 0;
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// A Unix path with "." and ".." components and doubled slashes taken out, as the path
		/// resolves when the file system follows it component by component (e.g.
		/// "/usr//include/../lib/./x" gives "/usr/lib/x"). ".." at the root stays at the root.
		/// </summary>
		public static string NormalizeSymbolicLink(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			bool rooted = path.StartsWith("/");
			var parts = new System.Collections.Generic.List<string>();
			foreach (var part in path.Replace('\\', '/').Split('/'))
			{
				if (part == "" || part == ".")
					continue;
				if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
					parts.RemoveAt(parts.Count - 1);
				else if (part == ".." && rooted)
					continue;
				else
					parts.Add(part);
			}
			string result = string.Join("/", parts);
			return rooted ? "/" + result : (result == "" ? "." : result);
		}

		/// <summary>
		/// The library to link against for the Python whose include directory is given: the
		/// versioned release library in the "libs" directory beside it (libpythonXY.a for gcc,
		/// else pythonXY.lib). Throws when there is none.
		/// </summary>
		public static string LocatePythonLibrary(string pythonIncludeDir)
		{
			string root = System.IO.Path.GetDirectoryName((pythonIncludeDir ?? "").TrimEnd('\\', '/'));
			string libs = root == null ? null : System.IO.Path.Combine(root, "libs");
			if (libs != null && System.IO.Directory.Exists(libs))
			{
				foreach (var pattern in new[] { "libpython*.a", "python*.lib" })
				{
					var found = System.IO.Directory.GetFiles(libs, pattern)
						.Where(f => System.IO.Path.GetFileNameWithoutExtension(f).Any(char.IsDigit) && !System.IO.Path.GetFileNameWithoutExtension(f).EndsWith("_d"))
						.OrderByDescending(f => f.Length)
						.FirstOrDefault();
					if (found != null)
						return found;
				}
			}
			throw new Exception("Cannot find the Python library for " + pythonIncludeDir);
		}

		public static string Combine(string a, string b) => PathUtils.Combine(a, b);
		public static string CombinePaths(string a, string b) => PathUtils.Combine(a, b);

		/// <summary>Joins with '/', turning any '\' into '/'; a rooted second part starts over.</summary>
		public static string CombineUnixPaths(string a, string b) => ToUnixPath(PathUtils.Combine(ToUnixPath(a), ToUnixPath(b)));

		/// <summary>Joins with the separator of <paramref name="dir"/> and leaves the separators in <paramref name="path"/> as they are.</summary>
		public static string SafeCombinePathDontCheckInboundSlashes(string dir, string path)
		{
			if (string.IsNullOrEmpty(dir))
				return path;
			return dir.TrimEnd(Separators) + PathUtils.SeparatorOf(dir) + path;
		}

		public static string Normalize(string path) => PathUtils.NormalizePath(path);
		public static string NormalizePath(string path) => PathUtils.NormalizePath(path);
		public static string NormalizeFilePath(string path) => PathUtils.NormalizePath(path);
		public static string NormalizeDirectoryPath(string path) => PathUtils.NormalizePath(path);

		/// <summary>A normalized Unix path: '/' separators, "." and ".." resolved.</summary>
		public static string NormalizeUnixPath(string path) => ToUnixPath(PathUtils.NormalizePath(ToUnixPath(path)));
		public static string GetFullSanitizedUnixPath(string path) => NormalizeUnixPath(path);
		public static string GetUnixDirectoryName(string path) => GetParentPath(ToUnixPath(path));
		public static string GetUnixContainingDirectory(string path) => GetUnixDirectoryName(path);

		public static string ToUnixPath(string path) => path?.Replace('\\', '/');
		public static string ToPosixPath(string path) => ToUnixPath(path);
		public static string DosPathToPosix(string path) => ToUnixPath(path);
		public static string NormalizeSlashes(string path) => ToUnixPath(path);
		public static string NormalizeSlashDirection(string path) => ToUnixPath(path);
		public static string ConvertUnixPathToNormal(string path) => path?.Replace('/', '\\');

		public static string GetPathWithoutFinalSlash(string path) => PathUtils.TrimTrailingSeparator(path);

		public static bool IsRelative(string path) => !PathUtils.IsAbsolutePath(path);
		public static bool IsRelativePath(string path) => IsRelative(path);

		/// <summary>
		/// True for a full path of this machine's file system ("C:\dir\a.c", "C:/dir/a.c" or a
		/// "\\server\share" path) that holds no character a path cannot contain; false for
		/// Unix paths, URIs and relative paths.
		/// </summary>
		public static bool IsValidPath(string path)
		{
			if (string.IsNullOrEmpty(path) || path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
				return false;
			if (path.StartsWith("\\\\"))
				return path.Length > 2;
			return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
		}

		/// <summary>True for a path on the remote (Unix) side: one starting with '/' or a URL such as sftp://host/dir.</summary>
		/// <summary>True for a path written the Unix way: starting with '/', or holding '/' and no '\' or drive letter.</summary>
		public static bool IsUnixPath(string path) => path != null && PathUtils.SeparatorOf(path) == '/' && !(path.Length >= 2 && path[1] == ':');

		public static bool IsRemotePath(string path) => path != null && ((path.StartsWith("/") && !path.StartsWith("//")) || path.Contains("://"));

		/// <summary>True when <paramref name="path"/> is <paramref name="baseDir"/> or lies below it, at a separator boundary; case is ignored.</summary>
		public static bool StartsWithPath(string path, string baseDir) => PathUtils.IsPathInside(path, baseDir);

		/// <summary>Like StartsWithPath; with <paramref name="caseSensitive"/> the case must match too.</summary>
		public static bool IsWithinDirectory(string path, string baseDir, bool caseSensitive)
		{
			if (!PathUtils.IsPathInside(path, baseDir))
				return false;
			return !caseSensitive || ToUnixPath(PathUtils.NormalizePath(path)).StartsWith(ToUnixPath(PathUtils.NormalizePath(baseDir)).TrimEnd('/'), StringComparison.Ordinal);
		}

		public static bool IsSubPathOf(string path, string baseDir, bool caseSensitive) => IsWithinDirectory(path, baseDir, caseSensitive);
		public static bool IsLocalPathWithin(string path, string baseDir, bool caseSensitive) => IsWithinDirectory(path, baseDir, caseSensitive);

		public static bool AreEqual(string a, string b, bool caseSensitive)
		{
			if (!caseSensitive || a == null || b == null)
				return PathUtils.ArePathsEqual(a, b);
			return ToUnixPath(PathUtils.NormalizePath(a)) == ToUnixPath(PathUtils.NormalizePath(b));
		}

		/// <summary>The result is joined with '/' whatever the flag: the callers take it as a target-side path
		/// (symlink targets, CMake and remote list entries).</summary>
		public static string GetRelativePath(string baseDir, string path, bool flag) => PathUtils.GetRelativePath(baseDir, path, true);
		public static string MakeRelative(string baseDir, string path, bool flag) => PathUtils.GetRelativePath(baseDir, path, true);

		/// <summary>Letters, digits, '.', '_' and '-' stay; every other character becomes '-'.</summary>
		public static string MakeSafeName(string name)
		{
			if (name == null)
				return null;
			var sb = new StringBuilder(name.Length);
			foreach (char c in name)
				sb.Append(char.IsLetterOrDigit(c) && c < 128 || c == '.' || c == '_' || c == '-' ? c : '-');
			return sb.ToString();
		}

		/// <summary>
		/// Escapes a path for a C/shell string: '\', '"', and characters outside printable ASCII
		/// become octal escapes (\ooo) of their UTF-8 bytes.
		/// </summary>
		public static string ToOctalEscapedString(string text)
		{
			if (text == null)
				return null;
			var sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(text))
			{
				if (b < 0x20 || b >= 0x7f || b == '\\' || b == '"')
					sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
				else
					sb.Append((char)b);
			}
			return sb.ToString();
		}
	}
}
