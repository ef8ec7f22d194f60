using System;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// A file or folder of the project tree, held as a path relative to the folder of the
/// <see cref="DebugContext"/> it was made from. Nodes are immutable: renaming, descending into a
/// child or re-basing onto another folder gives a new node. Two nodes are equal when their full
/// paths are (case and separators ignored), so they serve as keys of the build graph.
/// </summary>
public class ChildItemNode : IEquatable<ChildItemNode>
{
	static readonly char[] Separators = { '/', '\\' };

	/// <summary>The folder the path is relative to.</summary>
	public readonly DebugContext Root;

	readonly string _RelativePath;

	/// <summary>Free-form reference text (the form a property file uses for this file); null when none.</summary>
	public string Tag;

	public ChildItemNode(DebugContext root, string relativePath)
	{
		Root = root;
		_RelativePath = string.IsNullOrEmpty(relativePath) ? "." : relativePath;
	}

	/// <summary>The path relative to the root folder ("." for the root itself); a path outside it starts with "..", one on another drive stays absolute.</summary>
	public string RelativePath => _RelativePath;

	/// <summary>The full path, taken from the root folder.</summary>
	public string FullPath => Root == null ? PathUtils.NormalizePath(_RelativePath) : Root.Combine(_RelativePath);

	/// <summary>The full path with the separators of the local system, as the file system takes it.</summary>
	public string NaturalPath
	{
		get
		{
			string path = FullPath;
			if (path == null)
				return null;
			return System.IO.Path.DirectorySeparatorChar == '\\' ? path.Replace('/', '\\') : path;
		}
	}

	/// <summary>The last segment of the path.</summary>
	public string FileName => PathUtils.GetFileName(PathUtils.TrimTrailingSeparator(FullPath));

	/// <summary>The segments of the relative path, e.g. "src/a.c" gives [src, a.c]; the root gives none.</summary>
	public string[] GetSegments()
	{
		if (_RelativePath == ".")
			return new string[0];
		return _RelativePath.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>The node for <paramref name="name"/> below this one; an empty name gives this node's own path.</summary>
	public ChildItemNode Combine(string name)
	{
		if (string.IsNullOrEmpty(name) || name == ".")
			return new ChildItemNode(Root, _RelativePath) { Tag = Tag };
		if (PathUtils.IsAbsolutePath(name))
			return new ChildItemNode(Root, Root == null ? name : Root.GetRelativePath(name));
		if (_RelativePath == ".")
			return new ChildItemNode(Root, PathUtils.NormalizePath(name));
		return new ChildItemNode(Root, PathUtils.NormalizePath(PathUtils.AppendPath(_RelativePath, name)));
	}

	/// <summary>The node one segment deeper: a folder that is merged with its only subfolder takes the subfolder's path.</summary>
	public ChildItemNode AppendSegment(string segment) => Combine(segment);

	/// <summary>
	/// The node with <paramref name="segment"/> put in front of the relative path ("a.c" with "src"
	/// gives "src/a.c"), as when a folder is merged with its parent; an empty segment changes nothing.
	/// </summary>
	public ChildItemNode PrependSegment(string segment)
	{
		if (string.IsNullOrEmpty(segment) || segment == ".")
			return new ChildItemNode(Root, _RelativePath) { Tag = Tag };
		if (_RelativePath == ".")
			return new ChildItemNode(Root, PathUtils.NormalizePath(segment)) { Tag = Tag };
		return new ChildItemNode(Root, PathUtils.NormalizePath(PathUtils.AppendPath(segment, _RelativePath))) { Tag = Tag };
	}

	/// <summary>The node of the same folder with <paramref name="fileName"/> as its last segment.</summary>
	public ChildItemNode WithFileName(string fileName)
	{
		if (fileName == null)
			return null;
		string dir = PathUtils.GetDirectoryName(_RelativePath);
		return new ChildItemNode(Root, dir == null ? fileName : PathUtils.AppendPath(dir, fileName));
	}

	public ChildItemNode WithPath(string fileName) => WithFileName(fileName);

	/// <summary>The same file, seen from another root folder.</summary>
	public ChildItemNode RelativeTo(DebugContext newRoot)
	{
		if (newRoot == null)
			throw new ArgumentNullException(nameof(newRoot));
		return new ChildItemNode(newRoot, newRoot.GetRelativePath(FullPath)) { Tag = Tag };
	}

	/// <summary>True when the file name ends with <paramref name="extension"/> (".ino"); case counts only when asked.</summary>
	public bool HasExtension(string extension, bool caseSensitive)
	{
		string name = FileName;
		if (name == null || extension == null)
			return false;
		return name.EndsWith(extension, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>True when the node stands for <paramref name="path"/> (compared as full paths, ignoring case and slash direction).</summary>
	/// <summary>The full path (see FullPath), as the file listings name it.</summary>
	public string Path => FullPath;

	/// <summary>The item <paramref name="name"/> under this one (see Combine).</summary>
	public ChildItemNode Resolve(string name) => Combine(name);

	/// <summary>A context rooted at this item, so that items under it are named relative to it.</summary>
	public DebugContext CreateContext() => new DebugContext(FullPath, Root?.SortOrder ?? default(ItemSortOrder));

	public bool MatchesPath(string path) => path != null && PathUtils.NormalizeForComparison(FullPath) == PathUtils.NormalizeForComparison(path);

	public bool Equals(ChildItemNode other)
	{
		if (ReferenceEquals(other, null))
			return false;
		return PathUtils.ArePathsEqual(FullPath, other.FullPath);
	}

	public override bool Equals(object obj) => Equals(obj as ChildItemNode);

	public override int GetHashCode() => PathUtils.NormalizeForComparison(FullPath)?.GetHashCode() ?? 0;

	public override string ToString() => FullPath;
}
