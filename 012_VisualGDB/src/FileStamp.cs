using System;
using System.IO;

/// <summary>When files were last written, for telling whether a cached copy of a file is stale.</summary>
internal static class FileStamp
{
	/// <summary>The last write time of the file; default(DateTime) when it does not exist or cannot be read.</summary>
	public static DateTime GetLastWriteTime(string path)
	{
		try
		{
			if (!string.IsNullOrEmpty(path) && File.Exists(path))
				return File.GetLastWriteTimeUtc(path);
		}
		catch
		{
		}
		return default(DateTime);
	}
}
