/*
 * Writes byte arrays, whole or from an offset, and is disposable.
 */
using System;

public interface IStreamWriter : IDisposable
{
    void Write(byte[] data);
    void WriteRange(byte[] data, int offset, int count = -1);
}
