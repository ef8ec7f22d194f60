/// <summary>
/// Where a scan of kernel sources for IntelliSense (KernelReleaseStore.IndexSources) looks: the
/// file system the sources are on and the root of the source tree.
/// </summary>
public class ScanOptions
{
	public readonly IFileStore FileStore;
	public readonly string SourceDirectory;

	public ScanOptions(IFileStore fileStore, string sourceDirectory)
	{
		FileStore = fileStore ?? new FileSystem();
		SourceDirectory = sourceDirectory;
	}

	/// <summary>The full path of a path given relative to the source tree.</summary>
	public string GetPath(string relativePath) => FileStore.JoinPath(SourceDirectory, relativePath);

	/// <summary>True when the directory exists on the file system of the sources.</summary>
	public bool DirectoryExists(string path)
	{
		if (FileStore is FileSystem)
			return System.IO.Directory.Exists(path);
		if (FileStore is KernelReleaseStore.StoreFiles files)
			return files.DirectoryExists(path);
		return FileStore.Exists(path);
	}

	public bool FileExists(string path) => FileStore.Exists(path);

	public override string ToString() => SourceDirectory;
}
