/*
 * Rewrites file paths into CMake-style variable references. A relative path is first anchored at
 * the optional source-tree base; the first substitution whose original directory contains it
 * yields "${VAR}/relative". ResolvePath falls back to the raw path, converts backslashes, and
 * optionally quotes.
 */
using MeldeTia.Tools;
using System;

public class PathMapping
{
	private readonly PathMapping2[] _Substitutions;
	private readonly string _SourceTreeBase;

	public PathMapping(params PathMapping2[] substitutions)
	{
		_Substitutions = substitutions;
	}

	public PathMapping(string sourceTreeBase, params PathMapping2[] substitutions) : this(substitutions)
	{
		_SourceTreeBase = PathUtils.NormalizePath(sourceTreeBase);
	}

	/// <summary>
	/// For example, prefix "X" maps directory to variable X_LOCATION.
	/// </summary>
	public static PathMapping CreateLocationVariable(string sourceTreeBase, string directory, string variablePrefix)
	{
		return new PathMapping(sourceTreeBase, new PathMapping2(variablePrefix + "_LOCATION", directory));
	}

	public string ResolveVariablePath(string path)
	{
		if(!PathUtils.IsRooted(path) && !DataExtensions.IsNullOrEmpty(_SourceTreeBase))
			path = PathUtils.Normalize(PathUtils.Combine(new[] { _SourceTreeBase, path }));

		// Order matters: the first containing substitution wins, and no match returns null.
		foreach(var s in _Substitutions)
			if(PathUtils.IsSubdirectoryOf(path, s.OriginalName))
				return "${" + s.VariableName + "}/" + PathUtils.GetRelativePath(s.OriginalName, path, false).Replace('\\', '/');
		return null;
	}

	public string ResolvePath(string path, bool quote)
	{
		var tmp = ResolveVariablePath(path) ?? path;
		tmp = tmp.Replace('\\', '/');
		if(quote)
			tmp = CMakeNode.QuoteIfNeeded(tmp);
		return tmp;
	}
}
