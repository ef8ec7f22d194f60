using System;
using System.Collections.Generic;
using MeldeTia.Tools;

/// <summary>
/// An item of a kernel project's target tree, built from the model that loading the kernel
/// build reports: the kernel itself, the collection of out-of-tree modules, a source group. The
/// tree nodes take their name, icon, base directory and files from it.
/// </summary>
internal abstract class ProjectItem : INamedResource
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

	/// <summary>Title of the item's node: its name.</summary>
	public virtual string Title => Name;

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
		/// keepUnmapped the path comes back as it is when nothing matches; otherwise a relative
		/// path is resolved against BaseDirectory.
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
			else if (!keepUnmapped && BaseDirectory != null && !path.StartsWith("/"))
				result.Path = PathUtils.ResolveAgainstDirectory(BaseDirectory, path, false);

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
			// A path starting with '/' is one of the remote machine's.
			if (path.StartsWith("/"))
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

		/// <summary>
		/// The sources and compiler flags the build of this configuration reported; null until
		/// the build was loaded, and then the IntelliSense setup skips the configuration.
		/// </summary>
		public KernelModuleBuildFile DataFile;

		/// <summary>The local full path of a file the build reported (see GetFullPath).</summary>
		public string ToAbsolutePath(string path, bool keepUnmapped, ProjectBase project) => GetFullPath(path, keepUnmapped, project);

		/// <summary>
		/// Normalizes a path taken from a compiler command line. Remote paths go through the
		/// directory mappings and relative ones are resolved against BaseDirectory; a result that
		/// lies inside BaseDirectory is given relative to it (IsRelative set), any other stays
		/// full. With forwardSlashes the relative form uses '/'.
		/// </summary>
		public NormalizedPath NormalizeAndConvertToRelative(string path, bool forwardSlashes)
		{
			if (string.IsNullOrEmpty(path))
				return new NormalizedPath { Path = path };

			string full;
			if (path.StartsWith("/"))
				full = TranslatePath(path, true).Path;
			else
				full = PathUtils.ResolveAgainstDirectory(BaseDirectory, path, false);

			if (BaseDirectory != null && PathUtils.IsAbsolutePath(full) && PathUtils.IsPathInside(full, BaseDirectory))
				return new NormalizedPath { Path = PathUtils.GetRelativePath(BaseDirectory, full, forwardSlashes), BaseDirectory = BaseDirectory, IsRelative = true };
			return new NormalizedPath { Path = full };
		}
	}

	/// <summary>A command-line path after NormalizeAndConvertToRelative.</summary>
	public struct NormalizedPath
	{
		public string Path;
		/// <summary>Directory that Path is relative to; null when Path is full.</summary>
		public string BaseDirectory;
		public bool IsRelative;
	}

	/// <summary>The configuration of a module built through its own sub-makefile.</summary>
	public class ModuleConfiguration : BuildConfiguration
	{
		public string SubmakefileFolder;
	}
}
