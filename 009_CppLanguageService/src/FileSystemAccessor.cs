/// <summary>
/// The file system of a project that lives on another machine: it answers which source folders
/// exist under the given URLs. The language service caches its answers (remote include paths).
/// </summary>
public abstract class FileSystemAccessor
{
	/// <summary>
	/// The URL of the root the accessor serves (e.g. "ssh://host/"), which paths of this project
	/// start with.
	/// </summary>
	public abstract string RootUrl { get; }

	/// <summary>
	/// The folders found under the given URLs, with what each contains.
	/// </summary>
	public abstract SourceFolderInfo[] GetSourceFolders(string[] urls);

	// Short names under which some callers reach the members above.
	public string b_2() { return RootUrl; }
	public SourceFolderInfo[] g_2(string[] urls) { return GetSourceFolders(urls); }

	/// <summary>
	/// The files under a remote directory (its subdirectories included), as paths relative to it,
	/// whose extension is one of extensions ("." standing for none). symbol is the name being
	/// looked for; listing does not narrow by it.
	/// </summary>
	public string[] e_4(string directory, string symbol, System.Collections.Generic.ICollection<string> extensions)
	{
		var result = new System.Collections.Generic.List<string>();
		var pending = new System.Collections.Generic.Queue<string>();
		var seen = new System.Collections.Generic.HashSet<string>();
		string root = directory.TrimEnd('/');
		pending.Enqueue(root);
		while (pending.Count > 0)
		{
			string dir = pending.Dequeue();
			if (!seen.Add(dir))
				continue;
			foreach (var folder in GetSourceFolders(new[] { dir }) ?? new SourceFolderInfo[0])
			{
				foreach (var entry in folder.Entries ?? new SourceFolderInfo.Entry[0])
				{
					string full = folder.SourcePath.TrimEnd('/') + "/" + entry.InRepoPath;
					if (entry.Folder)
					{
						pending.Enqueue(full);
						continue;
					}
					string extension = System.IO.Path.GetExtension(entry.InRepoPath);
					if (extensions == null || extensions.Contains(string.IsNullOrEmpty(extension) ? "." : extension))
						result.Add(full.Length > root.Length ? full.Substring(root.Length).TrimStart('/') : entry.InRepoPath);
				}
			}
		}
		return result.ToArray();
	}
}
