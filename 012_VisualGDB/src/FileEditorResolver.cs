using System;

/// <summary>
/// Path helpers for documents that may live on the local machine or on a remote host: they
/// accept both '/' and '\' as separators and never touch the file system.
/// </summary>
internal static class FileEditorResolver
{
	static readonly char[] Separators = { '/', '\\' };

	/// <summary>The last component of a path (the part after the last separator).</summary>
	public static string GetFileName(string path) => MeldeTia.Tools.PathUtils.GetFileName(path);

	/// <summary>The name to show for a document: its file name.</summary>
	public static string GetDisplayName(string path)
	{
		return GetFileName(path);
	}

	/// <summary>The file name of a project or document as shown in messages.</summary>
	public static string GetFileDisplayName(string path)
	{
		return GetFileName(path);
	}

	/// <summary>The path without its last component and the separator before it; null for a bare file name.</summary>
	public static string GetContainingDirectory(string path)
	{
		if (path == null)
			return null;
		int idx = path.LastIndexOfAny(Separators);
		if (idx < 0)
			return null;
		// The root ("/" or "C:\") keeps its separator.
		if (idx == 0 || (idx == 2 && path[1] == ':'))
			return path.Substring(0, idx + 1);
		return path.Substring(0, idx);
	}

	/// <summary>The extension of the file name with its dot ("" when there is none).</summary>
	public static string GetExtension(string path)
	{
		string name = GetFileName(path);
		if (name == null)
			return null;
		int dot = name.LastIndexOf('.');
		return dot <= 0 ? "" : name.Substring(dot);
	}

	/// <summary>The extension of a document path, with its dot, to give a local copy of it.</summary>
	public static string GetFileExtension(string path)
	{
		return GetExtension(path);
	}

	/// <summary>The file name without its extension.</summary>
	public static string GetFileNameWithoutExtension(string path)
	{
		string name = GetFileName(path);
		if (name == null)
			return null;
		int dot = name.LastIndexOf('.');
		return dot <= 0 ? name : name.Substring(0, dot);
	}

	/// <summary>The module name without its directory and without a trailing ".exe", as call stacks show it.</summary>
	public static string StripExe(string moduleName)
	{
		string name = GetFileName(moduleName);
		if (name != null && name.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
			name = name.Substring(0, name.Length - 4);
		return name;
	}
}
