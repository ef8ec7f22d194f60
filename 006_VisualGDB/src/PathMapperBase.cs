using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Translates paths between the local machine and the remote one a debug session runs on, by a
/// list of mapped directories (remote Source, local Target). Sessions with their own rules (e.g.
/// deployed scripts) override the two directions and fall back to the list.
/// </summary>
internal class PathMapperBase
{
	[Flags]
	public enum PathMappingMode
	{
		/// <summary>A path no mapping covers is passed on unchanged.</summary>
		DefaultFlags = 0,
		/// <summary>A path no mapping covers gives null.</summary>
		MappedOnly = 1,
	}

	/// <summary>
	/// One mapped directory: Source on the remote machine, Target on this one.
	/// </summary>
	public class MappedDirectory
	{
		public readonly string Source;
		public readonly string Target;

		public MappedDirectory(string source, string target)
		{
			Source = source;
			Target = target;
		}

		public override string ToString() => $"{Source} => {Target}";
	}

	readonly MappedDirectory[] _Mappings;

	/// <param name="mappings">Mapped directories; null for none.</param>
	public PathMapperBase(IEnumerable<MappedDirectory> mappings)
	{
		// The longest directories are tried first, so a nested mapping wins over its parent.
		_Mappings = (mappings ?? new MappedDirectory[0]).Where(m => m?.Source != null && m.Target != null)
			.OrderByDescending(m => m.Target.Length).ToArray();
	}

	/// <summary>A mapper without mapped directories (subclasses that keep their own list).</summary>
	protected PathMapperBase()
		: this(null)
	{
	}

	static bool IsUnder(string path, string directory, char separator, StringComparison comparison)
	{
		directory = directory.TrimEnd(separator);
		return path.Equals(directory, comparison) || path.StartsWith(directory + separator, comparison);
	}

	/// <summary>
	/// The remote form of a local path: variables are expanded, the longest mapped local
	/// directory that contains it is replaced by its remote directory, and '/' separates the
	/// components.
	/// </summary>
	public virtual string MapLocalToRemotePath(string path, IRemoteFileAccessManager target, PathResolver varSource, PathMappingMode flags = PathMappingMode.DefaultFlags)
	{
		if (path == null)
			return null;
		if (varSource != null)
			path = varSource.ResolveFilePath(path);

		string local = path.Replace('/', '\\');
		foreach (MappedDirectory mapping in _Mappings)
		{
			string dir = mapping.Target.Replace('/', '\\');
			if (IsUnder(local, dir, '\\', StringComparison.InvariantCultureIgnoreCase))
			{
				string rest = local.Substring(dir.TrimEnd('\\').Length).TrimStart('\\').Replace('\\', '/');
				string remote = mapping.Source.TrimEnd('/');
				return rest.Length == 0 ? remote : remote + "/" + rest;
			}
		}

		return (flags & PathMappingMode.MappedOnly) != 0 ? null : path;
	}

	/// <summary>
	/// The local form of a remote path: the longest mapped remote directory that contains it is
	/// replaced by its local directory. Paths no mapping covers come back unchanged.
	/// </summary>
	public virtual string MapRemoteToLocalPath(string path, PathResolver lfs)
	{
		if (path == null)
			return null;

		foreach (MappedDirectory mapping in _Mappings.OrderByDescending(m => m.Source.Length))
		{
			if (IsUnder(path, mapping.Source, '/', StringComparison.Ordinal))
			{
				string rest = path.Substring(mapping.Source.TrimEnd('/').Length).TrimStart('/').Replace('/', '\\');
				string local = mapping.Target.TrimEnd('\\', '/');
				string result = rest.Length == 0 ? local : local + "\\" + rest;
				return lfs != null ? lfs.ResolveFilePath(result) : result;
			}
		}
		return path;
	}
}
