using System;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// A directory listing held in the remote file cache, with the time it was last refreshed.
	/// </summary>
	public class CachedDirectorySnapshot
	{
		public string Path;
		public DateTime LastUpdateTime;
		public CachedFileSnapsnot[] Files;

		public class CachedFileSnapsnot
		{
			public string Name;
			public long Size;
			public bool IsFolder;
			public DateTime LastUpdateTime;
		}
	}
}
