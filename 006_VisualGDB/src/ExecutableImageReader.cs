/// <summary>
/// The index of source files that the line tables of an executable are mapped into: directories
/// and files get numeric handles (created on demand), and a file can be marked at a debug
/// location (LineFileTable.MapToSourceIndices).
/// </summary>
internal interface ExecutableImageReader
{
	/// <summary>The handle of the directory; with <paramref name="create"/> a new one is made for an unknown directory, otherwise -1.</summary>
	int GetDirectoryHandle(string path, bool create);

	/// <summary>The handle of the file in the directory; with <paramref name="create"/> a new one is made for an unknown file, otherwise -1.</summary>
	int GetFileHandle(int directoryHandle, string fileName, bool create);

	/// <summary>Marks the file at the debug location.</summary>
	void BreakAt(int fileHandle, int debugLocation);
}
