using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MeldeTia.Tools
{
	/// <summary>
	/// String-level path helpers that work the same for Windows paths (C:\a\b) and Unix paths
	/// (/a/b): nothing touches the disk. A path keeps the separator it was written with: one that
	/// starts with '/' or holds '/' and no '\' keeps '/', any other gets '\'. Comparisons ignore case.
	/// </summary>
	public static partial class PathUtils
	{
		public enum NameKind
		{
			/// <summary>The name as it is.</summary>
			Plain,
			/// <summary>Characters that a Windows file name can't hold become '_'.</summary>
			FileName,
			/// <summary>Only letters, digits and '_'; a leading digit gets a '_' before it.</summary>
			Identifier,
			CppIdentifier,
			/// <summary>Like Identifier, but '.', '-' and '+' stay.</summary>
			CMakeIdentifier,
		}

		static readonly char[] Separators = { '\\', '/' };

		internal static char SeparatorOf(string path)
		{
			if (path == null)
				return '\\';
			if (path.StartsWith("/") || (path.IndexOf('/') >= 0 && path.IndexOf('\\') < 0))
				return '/';
			return '\\';
		}

		public static bool IsAbsolutePath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			if (path[0] == '/' || path[0] == '\\')
				return true;
			return path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]);
		}

		public static bool IsAbsolute(string path) => IsAbsolutePath(path);
		public static bool IsRooted(string path) => IsAbsolutePath(path);
		public static bool IsRootedPath(string path) => IsAbsolutePath(path);
		public static bool IsPathRooted(string path) => IsAbsolutePath(path);
		public static bool IsRelativePath(string path) => !IsAbsolutePath(path);
		public static bool IsSpecified(string path) => !string.IsNullOrWhiteSpace(path);

		/// <summary>Resolves "." and "..", drops doubled and trailing separators; a ".." above the root is dropped, above a relative start it stays.</summary>
		public static string NormalizePath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			char sep = SeparatorOf(path);
			string prefix = "";
			if (path.StartsWith("\\\\") || path.StartsWith("//"))
				prefix = new string(sep, 2);
			else if (path[0] == '/' || path[0] == '\\')
				prefix = sep.ToString();
			var parts = new List<string>();
			foreach (string part in path.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
			{
				if (part == ".")
					continue;
				if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != ".." && !IsDrive(parts[parts.Count - 1]))
					parts.RemoveAt(parts.Count - 1);
				else if (part == ".." && (prefix != "" || (parts.Count > 0 && IsDrive(parts[parts.Count - 1]))))
					continue;
				else
					parts.Add(part);
			}
			string result = prefix + string.Join(sep.ToString(), parts);
			if (parts.Count == 1 && IsDrive(parts[0]))
				result += sep;
			return result == "" ? "." : result;
		}

		static bool IsDrive(string part) => part.Length == 2 && part[1] == ':' && char.IsLetter(part[0]);

		public static string Normalize(string path) => NormalizePath(path);
		public static string NormalizeFolder(string path) => NormalizePath(path);
		public static string CanonizeDir(string path) => NormalizePath(path);
		public static string NormalizeASCII1234Path(string path) => NormalizePath(path);

		/// <summary>Resolves <paramref name="path"/> against <paramref name="baseDir"/> and normalizes the result.</summary>
		public static string Normalize(string baseDir, string path, bool forwardSlashes) => ResolveAgainstDirectory(baseDir, path, forwardSlashes);

		/// <summary>A form for comparing and hashing: normalized, '\' separators, lower case.</summary>
		public static string NormalizeForComparison(string path) => NormalizePath(path)?.Replace('/', '\\').ToLowerInvariant();

		public static bool ArePathsEqual(string a, string b)
		{
			if (a == null || b == null)
				return a == b;
			return NormalizeForComparison(a) == NormalizeForComparison(b);
		}

		public static bool PathEquals(string a, string b) => ArePathsEqual(a, b);
		public static bool ComparePaths(string a, string b) => ArePathsEqual(a, b);
		public static bool FilesAreEqual_IgnoreCase(string a, string b) => ArePathsEqual(a, b);

		/// <summary>True when <paramref name="path"/> is <paramref name="directory"/> itself or lies anywhere below it.</summary>
		public static bool IsPathInside(string path, string directory)
		{
			if (path == null || directory == null)
				return false;
			string p = NormalizeForComparison(path), d = NormalizeForComparison(directory).TrimEnd('\\');
			return p == d || p.StartsWith(d + "\\");
		}

		public static bool IsUnderDirectory(string path, string directory) => IsPathInside(path, directory);
		public static bool IsLocalPathWithin(string path, string directory) => IsPathInside(path, directory);
		public static bool IsSubdirectoryOf(string path, string directory) => IsPathInside(path, directory);
		public static bool IsSubordinatePath(string path, string directory) => IsPathInside(path, directory);
		public static bool IsPathUnderBase(string path, string directory) => IsPathInside(path, directory);
		public static bool IsUnderSubfolder(string path, string directory) => IsPathInside(path, directory);
		public static bool IsSameOrAsDescendantOf(string path, string directory) => IsPathInside(path, directory);

		/// <summary>Joins the parts in order; a rooted part starts over from itself, null or empty parts are skipped.</summary>
		public static string Combine(params string[] parts)
		{
			string result = null;
			foreach (string part in parts)
			{
				if (string.IsNullOrEmpty(part))
					continue;
				if (result == null || IsAbsolutePath(part))
					result = part;
				else
				{
					char sep = SeparatorOf(result);
					result = result.TrimEnd(Separators) + sep + part.TrimStart(Separators);
				}
			}
			return result ?? "";
		}

		public static string CombinePaths(params string[] parts) => Combine(parts);

		/// <summary>Joins two paths; the result is normalized, with '/' separators when <paramref name="forwardSlashes"/> is set.</summary>
		public static string Combine(string baseDir, string path, bool forwardSlashes) => ResolveAgainstDirectory(baseDir, path, forwardSlashes);

		/// <summary>Appends <paramref name="path"/> under <paramref name="root"/> even when it is rooted (e.g. a target path under a sysroot).</summary>
		public static string AppendPath(string root, string path)
		{
			if (string.IsNullOrEmpty(root))
				return path;
			if (string.IsNullOrEmpty(path))
				return root;
			return root.TrimEnd(Separators) + SeparatorOf(root) + path.TrimStart(Separators);
		}

		/// <summary>A rooted path stays as it is; a relative one is taken from <paramref name="directory"/>. The result is normalized.</summary>
		public static string ResolveAgainstDirectory(string directory, string path, bool forwardSlashes)
		{
			if (path == null)
				return null;
			string result = NormalizePath(IsAbsolutePath(path) || string.IsNullOrEmpty(directory) ? path : Combine(directory, path));
			return forwardSlashes ? result.Replace('\\', '/') : result;
		}

		public static string GetRelocatedPath(string directory, string path, bool forwardSlashes) => ResolveAgainstDirectory(directory, path, forwardSlashes);
		public static string ProcessRelativePath(string directory, string path, bool forwardSlashes) => ResolveAgainstDirectory(directory, path, forwardSlashes);

		/// <summary>
		/// The path of <paramref name="path"/> as seen from <paramref name="baseDir"/>, with ".." for each level
		/// above; "." for the directory itself. A relative path is returned as it is, and so is one on another
		/// drive or root (it stays absolute). Separators are '\' unless <paramref name="forwardSlashes"/> is set.
		/// </summary>
		public static string GetRelativePath(string baseDir, string path, bool forwardSlashes = false)
		{
			if (string.IsNullOrEmpty(baseDir) || !IsAbsolutePath(path))
				return path;
			string[] b = NormalizePath(baseDir).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
			string[] p = NormalizePath(path).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
			int common = 0;
			while (common < b.Length && common < p.Length && string.Equals(b[common], p[common], StringComparison.OrdinalIgnoreCase))
				common++;
			if (common == 0 && (IsDrive(b.FirstOrDefault() ?? "") || IsDrive(p.FirstOrDefault() ?? "")))
				return path;
			var parts = Enumerable.Repeat("..", b.Length - common).Concat(p.Skip(common)).ToArray();
			string result = parts.Length == 0 ? "." : string.Join(forwardSlashes ? "/" : "\\", parts);
			return result;
		}

		public static string MakeRelativePath(string baseDir, string path, bool forwardSlashes = false) => GetRelativePath(baseDir, path, forwardSlashes);
		public static string MakeRelative(string baseDir, string path, bool forwardSlashes) => GetRelativePath(baseDir, path, forwardSlashes);
		public static string PathToRelative(string baseDir, string path, bool forwardSlashes) => GetRelativePath(baseDir, path, forwardSlashes);
		public static string GetPathRelativeToBaseDir(string baseDir, string path, bool forwardSlashes) => GetRelativePath(baseDir, path, forwardSlashes);
		public static string GetRelativeNameWithParentTraversal(string baseDir, string path, bool forwardSlashes) => GetRelativePath(baseDir, path, forwardSlashes);

		/// <summary>Relative when <paramref name="path"/> lies inside <paramref name="baseDir"/>, else the path as given.</summary>
		public static string GetSmartRelativeToDir(string baseDir, string path, bool forwardSlashes)
			=> IsPathInside(path, baseDir) ? GetRelativePath(baseDir, path, forwardSlashes) : path;

		/// <summary>After GetRelativePath: a result that is still absolute was on another drive or root.</summary>
		public static bool PathsAreOnDifferentDrives(string relativePath) => IsAbsolutePath(relativePath);

		public static string TrimTrailingSeparator(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			string trimmed = path.TrimEnd(Separators);
			if (trimmed == "" || (trimmed.Length == 2 && trimmed[1] == ':'))
				return path.Substring(0, Math.Min(path.Length, trimmed.Length + 1));
			return trimmed;
		}

		public static string GetFileName(string path)
		{
			if (path == null)
				return null;
			return path.Substring(path.LastIndexOfAny(Separators) + 1);
		}

		public static string GetLastPathComponent(string path) => GetFileName(TrimTrailingSeparator(path));

		/// <summary>The part before the last separator; null when there is none. The root keeps its separator.</summary>
		public static string GetDirectoryName(string path)
		{
			if (path == null)
				return null;
			int idx = path.LastIndexOfAny(Separators);
			if (idx < 0)
				return null;
			if (idx == 0 || (idx == 2 && path[1] == ':'))
				return path.Substring(0, idx + 1) == path ? null : path.Substring(0, idx + 1);
			return path.Substring(0, idx);
		}

		public static string GetParentDirectoryPath(string path) => GetDirectoryName(TrimTrailingSeparator(path));
		public static string GetPathWithoutLastElement(string path) => GetParentDirectoryPath(path);

		public static string ToLinuxPath(string path) => path?.Replace('\\', '/');
		public static string FormatPosixPath(string path) => ToLinuxPath(path);

		/// <summary>The deepest directory that holds every path given, or null when they share none.</summary>
		public static string FindCommonBaseDirectory(IEnumerable<string> paths)
		{
			string[] common = null;
			char sep = '\\';
			foreach (string path in paths)
			{
				string normalized = NormalizePath(path);
				sep = SeparatorOf(normalized);
				string[] parts = normalized.Split(Separators);
				if (common == null)
				{
					common = parts;
					continue;
				}
				int n = 0;
				while (n < common.Length && n < parts.Length && string.Equals(common[n], parts[n], StringComparison.OrdinalIgnoreCase))
					n++;
				common = common.Take(n).ToArray();
			}
			if (common == null || common.Length == 0 || (common.Length == 1 && common[0] == ""))
				return null;
			string result = string.Join(sep.ToString(), common);
			return common.Length == 1 && (common[0] == "" || IsDrive(common[0])) ? result + sep : result;
		}

		public static string FindMaximumCommonPathPrefix(IEnumerable<string> paths) => FindCommonBaseDirectory(paths);

		/// <summary>Makes <paramref name="name"/> fit the <paramref name="kind"/> of name; see NameKind.</summary>
		public static string MakeValidName(string name, NameKind kind)
		{
			if (string.IsNullOrEmpty(name) || kind == NameKind.Plain)
				return name;
			var sb = new StringBuilder(name.Length + 1);
			foreach (char c in name)
			{
				bool ok;
				if (kind == NameKind.FileName)
					ok = c >= ' ' && "<>:\"/\\|?*".IndexOf(c) < 0;
				else
					ok = char.IsLetterOrDigit(c) && c < 128 || c == '_' || (kind == NameKind.CMakeIdentifier && ".-+".IndexOf(c) >= 0);
				sb.Append(ok ? c : '_');
			}
			if (kind != NameKind.FileName && char.IsDigit(sb[0]))
				sb.Insert(0, '_');
			return sb.ToString();
		}

		public static string MakeSafeFileName(string name, NameKind kind) => MakeValidName(name, kind);
		public static string MakeSafeName(string name, NameKind kind) => MakeValidName(name, kind);
		public static string SanitizeName(string name, NameKind kind) => MakeValidName(name, kind);
		public static string SubstituteIllegalIdentifierCharacters(string name, NameKind kind) => MakeValidName(name, kind);
		public static string EnsureVariableSafe(string name, NameKind kind) => MakeValidName(name, kind);
		public static string NormalizeAsFileName(string name, NameKind kind) => MakeValidName(name, kind);
		public static string MakeStructuredName(string name, NameKind kind) => MakeValidName(name, kind);
		public static string CPPID(string name, NameKind kind) => MakeValidName(name, kind);

		/// <summary>Puts the path in double quotes when it holds a space or a tab and is not quoted yet.</summary>
		public static string Quote(string path)
		{
			if (path == null || path.StartsWith("\"") || path.IndexOfAny(new[] { ' ', '\t' }) < 0)
				return path;
			return "\"" + path + "\"";
		}

		public static string EscapeFilePathForDisplay(string path) => Quote(path);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		static extern int GetShortPathName(string longPath, StringBuilder shortPath, int bufferSize);

		/// <summary>The 8.3 form of an existing Windows path (no spaces), for tools that can't take spaces; elsewhere, or when the system has none, the path as given.</summary>
		public static string GetShortWindowsPath(string path)
		{
			if (string.IsNullOrEmpty(path) || Environment.OSVersion.Platform != PlatformID.Win32NT)
				return path;
			var sb = new StringBuilder(1024);
			int len = GetShortPathName(path, sb, sb.Capacity);
			return len > 0 && len < sb.Capacity ? sb.ToString() : path;
		}

		/// <summary>Upper-cases a leading drive letter, so that "c:\x" and "C:\x" read the same.</summary>
		public static string NormalizeDriveLetter(string path)
		{
			if (path != null && path.Length >= 2 && path[1] == ':' && char.IsLower(path[0]))
				return char.ToUpperInvariant(path[0]) + path.Substring(1);
			return path;
		}
	}
}
