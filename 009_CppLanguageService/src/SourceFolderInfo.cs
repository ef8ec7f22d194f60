using System;

/// <summary>
/// The contents of one folder of a remote file system as the remote file cache lists it.
/// </summary>
[Serializable]
public struct SourceFolderInfo
{
	[Serializable]
	public struct Entry
	{
		/// <summary>The path of the entry relative to the folder.</summary>
		public string InRepoPath;
		public bool Folder;
		/// <summary>The size of a file in bytes.</summary>
		public ulong Size;
		/// <summary>When the entry was last written, as a Windows file time.</summary>
		public ulong LastWriteFileTime;

		public bool IsFolder() { return Folder; }

		// Short names under which some callers reach the members above.
		public string a => InRepoPath;
		public ulong e => Size;
		public bool f() { return Folder; }
		public ulong g => LastWriteFileTime;
	}

	/// <summary>The URL of the folder.</summary>
	public string SourcePath;
	public Entry[] Entries;

	// Short names under which some callers reach the members above.
	public string a => SourcePath;
	public Entry[] b => Entries;
}
