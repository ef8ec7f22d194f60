using System.IO;

/// <summary>
/// Passes every operation on to another stream, so a derived stream can watch or change some
/// of them (hash the data going through, delete a file once closed). With ownsStream the inner
/// stream is disposed with the wrapper.
/// </summary>
public class StreamWrapperBase : Stream
{
	protected readonly Stream BaseStream;
	readonly bool _OwnsStream;

	public StreamWrapperBase(Stream stream, bool ownsStream)
	{
		BaseStream = stream;
		_OwnsStream = ownsStream;
	}

	public override bool CanRead => BaseStream.CanRead;
	public override bool CanSeek => BaseStream.CanSeek;
	public override bool CanWrite => BaseStream.CanWrite;
	public override long Length => BaseStream.Length;

	public override long Position
	{
		get { return BaseStream.Position; }
		set { BaseStream.Position = value; }
	}

	public override void Flush() => BaseStream.Flush();
	public override int Read(byte[] buffer, int offset, int count) => BaseStream.Read(buffer, offset, count);
	public override long Seek(long offset, SeekOrigin origin) => BaseStream.Seek(offset, origin);
	public override void SetLength(long value) => BaseStream.SetLength(value);
	public override void Write(byte[] buffer, int offset, int count) => BaseStream.Write(buffer, offset, count);

	protected override void Dispose(bool disposing)
	{
		if (disposing && _OwnsStream)
			BaseStream.Dispose();
		base.Dispose(disposing);
	}
}
