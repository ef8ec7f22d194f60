using System;

/// <summary>
/// Reads the packets of a pipe server connection: with readAll set, a read waits until the
/// whole count has arrived and comes back short only when the other side closed the channel.
/// </summary>
public class ChannelReader
{
	readonly DataChannel _Channel;

	public ChannelReader(DataChannel channel)
	{
		_Channel = channel ?? throw new ArgumentNullException(nameof(channel));
	}

	/// <summary>
	/// Reads up to count bytes into buffer at offset and returns how many were read (0 once the
	/// channel is closed).
	/// </summary>
	public int Read(byte[] buffer, int offset, int count, bool readAll)
	{
		int total = 0;
		while (total < count)
		{
			int done = _Channel.Read(buffer, offset + total, count - total);
			if (done <= 0)
				break;
			total += done;
			if (!readAll)
				break;
		}
		return total;
	}
}
