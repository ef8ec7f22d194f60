using System.IO;

/// <summary>
/// Recording what is already on the other side in a transfer cache (see
/// ITransferOptionsSource.FolderStamps), so that a later synchronization that goes by the cache
/// does not send those files again.
/// </summary>
public partial class FileAttributeSetter
{
	/// <summary>
	/// Keeps the stamps of the files in <paramref name="directory"/> and its subfolders as
	/// synchronized (after the folder was copied to the other side in another way). With
	/// replaceExisting the cache of each folder is made to hold exactly those files; otherwise
	/// they are added to what it holds.
	/// </summary>
	public static void SaveStampingCache(IFileSink sink, InstallPath directory, bool replaceExisting)
	{
		if (sink == null || !Directory.Exists(directory.FullPath))
			return;
		var stamps = sink.c_2(directory);
		if (replaceExisting)
			stamps.Clear();
		var folder = new DirectoryInfo(directory.FullPath);
		foreach (var file in folder.GetFiles())
		{
			if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
				continue;
			stamps.SetStamp(file.Name, new FileOperationRunner.RemoteOperation(file.Length, file.LastWriteTimeUtc.ToFileTimeUtc()));
		}
		foreach (var subfolder in folder.GetDirectories())
		{
			if ((subfolder.Attributes & FileAttributes.ReparsePoint) == 0)
				SaveStampingCache(sink, directory.Combine(subfolder.Name), replaceExisting);
		}
	}

	/// <summary>
	/// Keeps the files that are now in <paramref name="directory"/> (such as files just fetched
	/// from the other side) as synchronized; see SaveStampingCache.
	/// </summary>
	public static void UpdateFrom(IFileSink sink, InstallPath directory, bool replaceExisting) => SaveStampingCache(sink, directory, replaceExisting);
}
