using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public partial class ITransferOptionsSource
{
	/// <summary>One synchronized source tree: its local directory and the cache file that maps its files.</summary>
	public class SourceTreeMap
	{
		public readonly string LocalDirectory;
		public readonly string MapFile;

		public SourceTreeMap(string localDirectory, string mapFile)
		{
			LocalDirectory = localDirectory;
			MapFile = mapFile;
		}

		public override string ToString() => LocalDirectory;
	}

	/// <summary>A file the last synchronization of a tree sent, with its file time then.</summary>
	public struct IncludedFile
	{
		public string Path;
		public DateTime Timestamp;
	}

	/// <summary>
	/// The local trees the cache has synchronized: for each cache file, the top folder of the
	/// folders it lists (the others are below it).
	/// </summary>
	public IEnumerable<SourceTreeMap> GetOriginalSourceDirectories()
	{
		if (!Directory.Exists(CachePath))
			yield break;
		foreach (var mapFile in Directory.GetFiles(CachePath, "*.dat"))
		{
			var folders = ReadMap(mapFile).Select(e => e.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			if (folders.Count == 0)
				continue;
			string root = folders.OrderBy(f => f.Length).First();
			yield return new SourceTreeMap(root, mapFile);
		}
	}

	/// <summary>
	/// The files (not links) the cache file of the tree lists, with the file times they were
	/// synchronized with. A cache file that a synchronization holds open cannot be read and throws.
	/// </summary>
	public static IEnumerable<IncludedFile> GetIncludedFilesFromMap(SourceTreeMap tree)
	{
		foreach (var entry in ReadMap(tree.MapFile))
		{
			var parts = entry.Value;
			if (parts[4].Length > 0 || !long.TryParse(parts[3], out long time))
				continue;
			yield return new IncludedFile
			{
				Path = Path.Combine(entry.Key, parts[1]),
				Timestamp = DateTime.FromFileTimeUtc(time).ToLocalTime(),
			};
		}
	}

	/// <summary>The lines of a cache file (folder, name, size, file time, link target), by folder.</summary>
	static List<KeyValuePair<string, string[]>> ReadMap(string mapFile)
	{
		var result = new List<KeyValuePair<string, string[]>>();
		foreach (var line in File.ReadAllLines(mapFile, Encoding.UTF8))
		{
			var parts = line.Split('\t');
			if (parts.Length < 5)
				continue;
			result.Add(new KeyValuePair<string, string[]>(parts[0], parts));
		}
		return result;
	}
}
