/// <summary>
/// How an entry is stored in an indexed storage: entries given the same ContentID go into one
/// shared compressed stream (a solid block), which is closed and replaced by a new one once it
/// holds enough data.
/// </summary>
public class EntryOptions
{
	/// <summary>Default size of a solid block's plain data.</summary>
	public const long DefaultMaxBlockSize = 32L * 1024 * 1024;

	/// <summary>
	/// The shared stream the entry goes to; 0 asks the writer for a new one and receives its ID,
	/// so passing the same options again appends to the same stream.
	/// </summary>
	public int ContentID;

	/// <summary>Plain bytes after which a shared stream is closed; 0 for no limit.</summary>
	public long MaxBlockSize = DefaultMaxBlockSize;

	/// <summary>Compressed bytes after which a shared stream is closed; 0 for no limit.</summary>
	public long MaxCompressedBlockSize;

	/// <summary>
	/// Whether a shared stream that has taken <paramref name="bytesWritten"/> plain bytes and
	/// produced <paramref name="compressedBytes"/> is full.
	/// </summary>
	public bool RepresentsFile(long bytesWritten, long compressedBytes)
	{
		if (MaxBlockSize > 0 && bytesWritten >= MaxBlockSize)
			return true;
		if (MaxCompressedBlockSize > 0 && compressedBytes >= MaxCompressedBlockSize)
			return true;
		return false;
	}
}
