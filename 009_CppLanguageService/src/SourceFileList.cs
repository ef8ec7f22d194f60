using System;
using System.Collections.Generic;
using GalleRio.CppEngine;

/// <summary>
/// The source files of a project with their compiler flags, as handed to the engine in one call
/// (DirectoryMatcher.f4). Built with SourceFileList.Builder.
/// </summary>
[Serializable]
public class SourceFileList
{
	[Serializable]
	public struct SourceFile
	{
		public string Path;
		/// <summary>The file's own flags; null for the project's defaults.</summary>
		public string[] Flags;
	}

	public readonly SourceFile[] Files;

	public SourceFileList(SourceFile[] files)
	{
		Files = files ?? new SourceFile[0];
	}

	/// <summary>
	/// Collects the sources one by one; a file added twice keeps the flags it was added with last.
	/// </summary>
	public class Builder
	{
		readonly List<SourceFile> _Files = new List<SourceFile>();
		readonly Dictionary<string, int> _Index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Adds a source file with its flags (null for the defaults).</summary>
		public void Add(string path, CompilerFlagsForJalsaVio flags)
		{
			var file = new SourceFile { Path = path, Flags = flags?.AllFlags };
			if (_Index.TryGetValue(path, out int index))
				_Files[index] = file;
			else
			{
				_Index[path] = _Files.Count;
				_Files.Add(file);
			}
		}

		/// <summary>The list built so far.</summary>
		public SourceFileList Build()
		{
			return new SourceFileList(_Files.ToArray());
		}
	}
}
