using System.IO;

public static partial class PackageDownloader
{
	/// <summary>
	/// The name pattern of the files a toolchain test leaves behind (the trivial C program the
	/// tester uploads and builds, and its outputs).
	/// </summary>
	public const string TemporaryTestFile = "*_TrivialCProgram.*";

	/// <summary>
	/// Deletes the files matching pattern in directory (and, with recursive, in its sub-folders).
	/// Only matching files go; folders and every other file stay. A file that can't be deleted
	/// throws.
	/// </summary>
	public static void DeleteTemporaryTestFiles(string directory, string pattern, bool recursive)
	{
		if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
			return;
		foreach (var file in Directory.GetFiles(directory, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
		{
			File.SetAttributes(file, FileAttributes.Normal);
			File.Delete(file);
		}
	}
}
