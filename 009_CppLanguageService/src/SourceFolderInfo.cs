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

		public bool IsFolder() { return Folder; }
	}

	/// <summary>The URL of the folder.</summary>
	public string SourcePath;
	public Entry[] Entries;
}
