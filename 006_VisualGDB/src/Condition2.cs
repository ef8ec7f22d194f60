using System;
using System.IO;

/// <summary>
/// A file that something was loaded from (a rules file, a property schema, a statement set),
/// with the time it was last written when it was read. Caches hold one per file and load the
/// object again once a condition is no longer current.
/// </summary>
public class Condition2
{
	/// <summary>The file's full path.</summary>
	public readonly string FilePath;

	/// <summary>The file's last write time when it was read; DateTime.MinValue when it did not exist.</summary>
	public readonly DateTime Timestamp;

	Condition2(string filePath, DateTime timestamp)
	{
		FilePath = filePath;
		Timestamp = timestamp;
	}

	static DateTime GetTimestamp(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

	/// <summary>Records the file as it is now.</summary>
	public static Condition2 FromFile(string path)
	{
		if (path == null)
			throw new ArgumentNullException(nameof(path));
		return new Condition2(path, GetTimestamp(path));
	}

	/// <summary>True while the file has not been written, created or deleted since it was read.</summary>
	public bool IsCurrent => GetTimestamp(FilePath) == Timestamp;

	/// <summary>A group whose conditions are all met was loaded from the current files.</summary>
	public bool IsMet => IsCurrent;

	public override string ToString() => FilePath;
}
