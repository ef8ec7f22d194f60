using System;
using System.IO;

/// <summary>
/// A stream that knows its Length and Position: seeking is done by setting Position, so derived
/// streams only implement reading, writing and those two.
/// </summary>
public abstract class StreamBase : Stream
{
	public override bool CanSeek => true;

	public override long Seek(long offset, SeekOrigin origin)
	{
		long position;
		switch (origin)
		{
			case SeekOrigin.Begin:
				position = offset;
				break;
			case SeekOrigin.Current:
				position = Position + offset;
				break;
			case SeekOrigin.End:
				position = Length + offset;
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(origin));
		}
		if (position < 0)
			throw new IOException("Cannot seek before the start of the stream");
		Position = position;
		return Position;
	}
}
