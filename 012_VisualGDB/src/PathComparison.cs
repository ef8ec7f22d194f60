using System;
using System.IO;

/// <summary>Compares file paths as Windows does: case-insensitively, with either separator and relative parts resolved.</summary>
internal static class PathComparison
{
	public static bool AreEqual(string a, string b)
	{
		if (a == null || b == null)
			return a == b;
		return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
	}

	static string Normalize(string path)
	{
		path = path.Replace('/', '\\');
		try
		{
			path = Path.GetFullPath(path);
		}
		catch
		{
		}
		return path.TrimEnd('\\');
	}
}
