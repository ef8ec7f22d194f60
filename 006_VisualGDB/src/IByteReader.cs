/*
 * A disposable source of bytes, read into a caller's buffer at an offset.
 */
using System;

public interface IByteReader : IDisposable
{
	int Read(byte[] buffer, int offset, int count);
}
