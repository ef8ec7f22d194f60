using System;
using System.IO;

/// <summary>
/// Path helpers for the files the language service handles, which are local paths or URLs of
/// remote files ("scheme://host/dir/file.h"): both '/' and '\' separate components, and a URL
/// keeps '/' when parts are joined.
/// </summary>
internal static class PathUtilities
{
	static bool IsUrl(string path)
	{
		return path != null && path.Contains("://");
	}

	/// <summary>The last component of the path (the file name).</summary>
	public static string GetFileName(string path)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		int index = path.TrimEnd('/', '\\').LastIndexOfAny(new[] { '/', '\\' });
		return index < 0 ? path : path.Substring(index + 1).TrimEnd('/', '\\');
	}

	public static string GetFileNameWithoutExtension(string path)
	{
		string name = GetFileName(path);
		if (string.IsNullOrEmpty(name))
			return name;
		int dot = name.LastIndexOf('.');
		return dot > 0 ? name.Substring(0, dot) : name;
	}

	/// <summary>The name a project is shown under: its file name without the extension.</summary>
	public static string GetDisplayName(string projectPath)
	{
		return GetFileNameWithoutExtension(projectPath);
	}

	/// <summary>A path relative to a directory made full (a rooted relative path is kept).</summary>
	public static string MakeAbsolute(string baseDir, string relativePath)
	{
		if (string.IsNullOrEmpty(baseDir) || IsUrl(relativePath) || (!IsUrl(baseDir) && Path.IsPathRooted(relativePath)))
			return relativePath;
		if (IsUrl(baseDir))
			return baseDir.TrimEnd('/') + "/" + relativePath.Replace('\\', '/').TrimStart('/');
		return Path.GetFullPath(Path.Combine(baseDir, relativePath));
	}

	/// <summary>The URL of the directory holding a remote file (everything before its last '/').</summary>
	public static string GetParentUrl(string url)
	{
		if (string.IsNullOrEmpty(url))
			return url;
		int index = url.LastIndexOf('/');
		return index < 0 || url.LastIndexOf("://", StringComparison.Ordinal) + 2 >= index ? url : url.Substring(0, index);
	}

	/// <summary>True when the path lies inside the directory (or is the directory itself).</summary>
	public static bool IsInsideDirectory(string path, string directory, bool ignoreCase)
	{
		if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(directory))
			return false;
		StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		string p = path.Replace('\\', '/');
		string dir = directory.Replace('\\', '/').TrimEnd('/');
		return p.Equals(dir, comparison) || p.StartsWith(dir + "/", comparison);
	}
}
