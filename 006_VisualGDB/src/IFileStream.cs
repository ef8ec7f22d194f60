using System;

/// <summary>
/// A file read as a sequence of chunks: Read fills buffer, growing it when needed, and returns
/// the chunk's size, zero at the end. Disposing before the end is reached is an error for streams
/// that share their channel.
/// </summary>
public interface IFileStream : IDisposable
{
	int Read(ref byte[] buffer);
}
