using System;
using System.IO;

/// <summary>
/// Presents an IStreamReader as a forward-only System.IO.Stream: reads go to its Read, writes to
/// its ReadRange (the member through which the storage writer's object streams take data).
/// Seeking is not supported; Position counts the bytes passed through.
/// </summary>
public class StreamWrapper : Stream
{
    readonly IStreamReader _Inner;
    readonly bool _CanWrite;
    readonly bool _CanRead;
    readonly bool _OwnsInner;
    long _Position;
    bool _Disposed;

    public StreamWrapper(IStreamReader inner, bool canWrite, bool canRead, bool ownsInner)
    {
        _Inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _CanWrite = canWrite;
        _CanRead = canRead;
        _OwnsInner = ownsInner;
    }

    public override bool CanRead => _CanRead && !_Disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => _CanWrite && !_Disposed;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => _Position;
        set => throw new NotSupportedException();
    }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!_CanRead)
            throw new NotSupportedException();
        int done = _Inner.Read(buffer, offset, count);
        _Position += done;
        return done;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!_CanWrite)
            throw new NotSupportedException();
        _Inner.ReadRange(buffer, offset, count);
        _Position += count;
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_Disposed)
        {
            _Disposed = true;
            if (_OwnsInner)
                _Inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
