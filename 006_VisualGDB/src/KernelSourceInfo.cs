/// <summary>
/// Where the sources of a kernel release lie on a machine: the source directory, and the
/// directories whose contents complete it when a marker file (Makefile, .config) is missing
/// from it.
/// </summary>
public class KernelSourceInfo
{
	/// <summary>
	/// A directory to merge into the source tree when the tree lacks MarkerFile.
	/// </summary>
	public class SourceEntry2
	{
		public readonly string Directory;
		public readonly string MarkerFile;

		public SourceEntry2(string directory, string markerFile)
		{
			Directory = directory;
			MarkerFile = markerFile;
		}

		public override string ToString() => Directory + " (" + MarkerFile + ")";
	}

	public readonly string Directory;
	public readonly SourceEntry2[] Entries;

	public KernelSourceInfo(string directory, SourceEntry2[] entries)
	{
		Directory = directory;
		Entries = entries ?? new SourceEntry2[0];
	}

	/// <summary>
	/// The directory the kernel is configured and built in. The missing build files are merged into
	/// the source tree, so it is the source directory itself.
	/// </summary>
	public string ObjectDirectory => Directory;

	public override string ToString() => Directory;
}
