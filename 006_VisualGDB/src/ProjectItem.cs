using System;
using System.Collections.Generic;
using MeldeTia.Tools;

/// <summary>
/// An item of a kernel project's target tree, built from the model that loading the kernel
/// build reports: the kernel itself, the collection of out-of-tree modules, a source group. The
/// tree nodes take their name, icon, base directory and files from it.
/// </summary>
internal abstract class ProjectItem : BuildRequest3
{
	/// <summary>Name shown for the item's node.</summary>
	public string Name;

	public Icons.ImageIndex IconIndex;

	/// <summary>Directory that the item's relative source paths are resolved against.</summary>
	public string BaseDirectory;

	/// <summary>The build model the item was loaded from; null until a build was loaded.</summary>
	public ProjectModel Model;

	/// <summary>Sources that belong to the item without being listed in its model.</summary>
	public readonly List<SourceFilePath> ExtraSources = new List<SourceFilePath>();

	public virtual string FullPath => BaseDirectory;

	public virtual string UniqueID => GetType().Name + ":" + (FullPath ?? Name);

	public override string ToString() => Name ?? FullPath;

	/// <summary>
	/// A path reported by the build, made local: the first remote directory that contains it is
	/// replaced by its local counterpart.
	/// </summary>
	public struct TranslatedPath
	{
		public string Path;
		/// <summary>Remote directory whose mapping was applied; null when none applied.</summary>
		public string Mapping;
		public bool IsTranslated => Mapping != null;
	}

	/// <summary>
	/// An item whose model comes from a completed load of the build: it knows how the remote
	/// directories the build used map to local ones.
	/// </summary>
	public abstract class LoadResult : ProjectItem
	{
		/// <summary>Remote directory (Unix form) to local directory.</summary>
		public readonly Dictionary<string, string> DirectoryMappings = new Dictionary<string, string>();

		/// <summary>
		/// Maps a Unix path through the longest matching remote directory. With
		/// keepUnmapped the path comes back as it is when nothing matches; otherwise it is
		/// resolved against BaseDirectory.
		/// </summary>
		public TranslatedPath TranslatePath(string path, bool keepUnmapped)
		{
			TranslatedPath result = new TranslatedPath { Path = path };
			if (string.IsNullOrEmpty(path))
				return result;

			string bestRemote = null;
			foreach (KeyValuePair<string, string> kv in DirectoryMappings)
			{
				string remote = kv.Key.TrimEnd('/');
				bool matches = path == remote || path.StartsWith(remote + "/", StringComparison.Ordinal);
				if (matches && (bestRemote == null || remote.Length > bestRemote.TrimEnd('/').Length))
					bestRemote = kv.Key;
			}

			if (bestRemote != null)
			{
				string rest = path.Substring(bestRemote.TrimEnd('/').Length).TrimStart('/');
				string local = DirectoryMappings[bestRemote];
				result.Path = rest.Length == 0 ? local : PathUtils.Combine(new[] { local, rest.Replace('/', '\\') });
				result.Mapping = bestRemote;
			}
			else if (!keepUnmapped && BaseDirectory != null && !PathHelper.IsUnixPath(path))
				result.Path = PathUtils.Combine(new[] { BaseDirectory, path });

			return result;
		}

		/// <summary>
		/// The local full path of a file the model lists: remote paths go through the directory
		/// mappings, relative ones are taken from BaseDirectory. The project is the one whose
		/// model lists the file.
		/// </summary>
		public string GetFullPath(string path, bool keepUnmapped, ProjectBase project)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			if (PathHelper.IsUnixPath(path))
				return TranslatePath(path, keepUnmapped).Path;
			if (PathUtils.IsRooted(path))
				return PathHelper.GetFullPath(path);
			string baseDir = BaseDirectory;
			return baseDir == null ? path : PathHelper.GetFullPath(PathUtils.Combine(new[] { baseDir, path }));
		}
	}

	/// <summary>The kernel being built; its sources live under SourcePath.</summary>
	public class KernelItem : LoadResult
	{
		public string SourcePath;

		public override string FullPath => SourcePath ?? BaseDirectory;
	}

	/// <summary>The out-of-tree modules the project builds.</summary>
	public class ModuleCollection : LoadResult
	{
		public readonly List<ProjectItem> Modules = new List<ProjectItem>();
	}

	/// <summary>A group of sources of one category (a filter of the tree).</summary>
	public class SourceCategory : ProjectItem
	{
		public string FilterName;

		public override string UniqueID => "category:" + FilterName;
	}

	/// <summary>The kernel's own source tree, built as a whole.</summary>
	public class KernelSourceTree : ProjectItem
	{
	}

	/// <summary>A folder holding one module's sources and its makefile.</summary>
	public class ModuleFolder : ProjectItem
	{
	}

	/// <summary>A configuration the IDE-level environment is rebuilt from (.config and makefiles).</summary>
	public class BuildConfiguration : LoadResult
	{
		public string ConfigFile;
	}

	/// <summary>The configuration of a module built through its own sub-makefile.</summary>
	public class ModuleConfiguration : BuildConfiguration
	{
		public string SubmakefileFolder;
	}
}
