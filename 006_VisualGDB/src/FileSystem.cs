/*
 * Implements IFileStore over the local disk, mostly as thin wrappers around System.IO, with XML
 * object loading and saving handed to XmlTools. Paths pass through unchanged except in
 * ListDirectories, which returns names relative to the given directory, and JoinPath, which
 * resolves relative paths. Copy recurses through directories itself, and Dispose has nothing to
 * release.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class FileSystem : IFileStore, IDisposable
{
	public _Object Load<_Object>(string filePath)
	{
		return XmlTools.LoadObject<_Object>(filePath);
	}

	public IEnumerable<string> ListFiles(string directory)
	{
		return System.IO.Directory.GetFiles(directory);
	}

	/// <summary>
	/// Trailing separators are trimmed first so that cutting directory.Length + 1 characters
	/// removes exactly the parent path and one separator, e.g. "C:\src\" with child "C:\src\lib"
	/// yields "lib".
	/// </summary>
	public IEnumerable<string> ListDirectories(string directory)
	{
		directory = directory.TrimEnd('\\', '/');
		List<string> result = new List<string>();
		foreach (var subdir in System.IO.Directory.GetDirectories(directory))
			result.Add(subdir.Substring(directory.Length + 1));
		return result;
	}

	public void SaveObject(object obj, string filePath)
	{
		XmlTools.SaveObject(obj, filePath);
	}

	public bool Exists(string path)
	{
		return System.IO.File.Exists(path);
	}

	public bool IsLink(string path)
	{
		return System.IO.Directory.Exists(path);
	}

	/// <summary>
	/// Null, empty or rooted paths are returned untouched; a relative path is combined with
	/// directory and normalised, so "..\inc" against "C:\src\app" gives "C:\src\inc".
	/// </summary>
	public string JoinPath(string directory, string path)
	{
		if (!string.IsNullOrEmpty(path) && !System.IO.Path.IsPathRooted(path))
			return System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, path));
		return path;
	}

	public void Delete(string path)
	{
		System.IO.File.Delete(path);
	}

	public void Dispose()
	{
	}

	public void Move(string path, string text)
	{
		System.IO.File.WriteAllText(path, text);
	}

	public string ReadText(string path)
	{
		return System.IO.File.ReadAllText(path);
	}

	public void CreateDirectory(string path)
	{
		System.IO.Directory.CreateDirectory(path);
	}

	public string GetRelativePath(string relativeTo, string relativePath)
	{
		return PathUtils.GetRelativePath(relativeTo, relativePath, false);
	}

	public void Copy(string fromPath, string toPath)
	{
		if (System.IO.Directory.Exists(fromPath))
			CopyDirectory(fromPath, toPath);
		else
			System.IO.File.Copy(fromPath, toPath);
	}

	/// <summary>
	/// Copies depth-first: the target directory is created, files are copied without overwrite, so
	/// an existing same-named file makes File.Copy throw, then each subdirectory is copied into a
	/// same-named child.
	/// </summary>
	private static void CopyDirectory(string fromPath, string toPath)
	{
		System.IO.Directory.CreateDirectory(toPath);
		foreach (var file in System.IO.Directory.GetFiles(fromPath))
			System.IO.File.Copy(file, System.IO.Path.Combine(toPath, System.IO.Path.GetFileName(file)));
		foreach (var dir in System.IO.Directory.GetDirectories(fromPath))
			CopyDirectory(dir, System.IO.Path.Combine(toPath, System.IO.Path.GetFileName(dir)));
	}

	public string GetFullPath(string path)
	{
		return System.IO.Path.GetFullPath(path);
	}

	/// <summary>
	/// Each extension is used as a search pattern over the whole tree and the results are
	/// concatenated, so a file matching two patterns appears twice.
	/// </summary>
	public string[] FindFiles(string directory, params string[] extensions)
	{
		return extensions.SelectMany(ext => System.IO.Directory.GetFiles(directory, ext, System.IO.SearchOption.AllDirectories)).ToArray();
	}

	public void Touch(string path)
	{
		if (System.IO.Directory.Exists(path))
			FileHelper.DeleteFiles(path, System.IO.Path.GetTempPath(), false);
	}
}
