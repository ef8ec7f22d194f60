namespace MeldeTia
{
	/// <summary>
	/// Plain counters of files, directories, symlinks and bytes.
	/// </summary>
	public class DirectoryStatistics
	{
		public int TotalFiles;
		public int TotalDirectories;
		public int TotalSymlinks;
		public long TotalBytes;
	}
}
