/*
 * Exposes a compressed segment of an owner's data and a stream of its decompressed bytes. The
 * segment stream reads the owner's source at its own position plus a fixed base value. The
 * decompression stream reads through a payload reader over that segment. It seeks forward by
 * reading and discarding bytes, and seeks backward by restarting decompression from the segment
 * start.
 */
using System;

public partial class StreamDecompressor : IDisposable
{
	private partial class DecompressedStream : StreamBase, IDisposable
	{
		private class SegmentStream : StreamViewBase
		{
			readonly DecompressedStream owner;
			long position;

			public SegmentStream(DecompressedStream owner)
			{
				this.owner = owner;
			}

			public override long Length => owner.o.a;

			public override long Position
			{
				get => position;
				set
				{
					if (value < 0 || value > Length)
						throw new ArgumentException("Invalid stream position: " + value);
					position = value;
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = StreamClamp.a(count, position, Length);
				int done = owner.c.s.c(position + owner.o.c, buffer, offset, count);
				if (done > 0)
					position += done;
				return done;
			}
		}

		private class DecompressionStream : StreamViewBase
		{
			readonly SegmentStream source;
			readonly IPayloadReader decompressor;
			readonly long length;
			long position;
			IByteReader reader;

			public DecompressionStream(SegmentStream source, IPayloadReader decompressor, long length)
			{
				this.source = source;
				this.decompressor = decompressor;
				this.length = length;
				// With no reader yet, this setter creates the first one.
				Position = 0;
			}

			public override long Length => length;

			public override long Position
			{
				get => position;
				set
				{
					// Compressed data cannot be read backwards, so rewinding disposes the reader
					// and decompresses again from offset 0.
					if (value < position || reader == null)
					{
						DisposeHelper.b(ref reader);
						source.Position = 0;
						position = 0;
						reader = decompressor.ReadPayload(source);
					}

					byte[] buffer = null;
					while (value > position)
					{
						if (buffer == null)
							buffer = new byte[Math.Min(262144L, value - position)];

						// Skipping from 0 to 600000 reads chunks of 262144, 262144 and 75712 bytes
						// into one reused buffer.
						int chunk = (int)Math.Min(buffer.Length, value - Position);
						// A short read throws rather than leaving the position short of the
						// target.
						if (reader.Read(buffer, 0, chunk) != chunk)
							throw new Exception("Failed to read compressed data at offset " + position);
						position += chunk;
					}
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = StreamClamp.a(count, position, Length);
				int done = reader.Read(buffer, offset, count);
				if (done > 0)
					position += done;
				return done;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				DisposeHelper.b(ref reader);
			}
		}
	}
}
