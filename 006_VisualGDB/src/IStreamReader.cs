/*
 * Reads bytes into a caller's buffer at an offset, and is disposable.
 */
using System;

public interface IStreamReader : IDisposable
{
    int Read(byte[] buffer, int offset, int count);
    int ReadRange(byte[] buffer, int offset, int count);
}
