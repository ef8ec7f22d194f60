/*
 * Copies up to a byte limit from one stream to another in buffer-sized chunks, reusing one buffer.
 * Copying stops early when a read returns nothing, and Progress is raised with the running total
 * after each chunk.
 */
using System;

/// <summary>
/// Reads bytes from one stream and writes the bytes into a second stream.
/// </summary>
public class StreamCopier
{
	public delegate void ProgressCallback(long bytesWritten, long totalBytes);

	public event ProgressCallback Progress;
	readonly byte[] _WriteBuffer;
	public const int BufferSize = 256 * 1024;

	public StreamCopier(byte[] writeBuffer = null)
	{
		_WriteBuffer = writeBuffer ?? new byte[BufferSize];
	}

	public long CopyStream(System.IO.Stream src, System.IO.Stream dest, long maxCount = -1)
	{
		// A negative limit means the source's Length, which the source stream must support.
		if(maxCount < 0)
			maxCount = src.Length;
		long totalCopied = 0;
		while(totalCopied < maxCount)
		{
			// With the 256 KiB buffer, a 600 KiB limit reads 256, 256 and 88 KiB; the Min keeps
			// the cast to int in range.
			long bytes = Math.Min(_WriteBuffer.Length, maxCount - totalCopied);
			int n = src.Read(_WriteBuffer, 0, (int)bytes);
			if(n <= 0)
				break;
			dest.Write(_WriteBuffer, 0, n);
			totalCopied += n;
			Progress?.Invoke(totalCopied, maxCount);
		}
		return totalCopied;
	}

	public static long Copy(System.IO.Stream src, System.IO.Stream dest, ProgressCallback cb = null, long maxCount = -1)
	{
		StreamCopier copier = new StreamCopier();
		if(cb != null)
			copier.Progress += cb;
		return copier.CopyStream(src, dest, maxCount);
	}
}
