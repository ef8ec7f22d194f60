using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// The data of a command channel as one stream: reading gives what the command writes to its
/// standard output (and, unless the channel redirects it, its standard error), writing goes to
/// its standard input. The output is collected from the channel's DataReceived event from the
/// moment the stream is made, and ends when the channel closes. With BlockingMode (the default)
/// a read waits for data (or the end); without it a read gives 0 at once when nothing has
/// arrived.
/// </summary>
public class ChannelDataStream : Stream
{
	readonly ISshChannel _Channel;
	readonly Queue<byte[]> _Received = new Queue<byte[]>();
	int _HeadOffset;
	bool _Ended;

	public ChannelDataStream(ISshChannel channel)
	{
		_Channel = channel ?? throw new ArgumentNullException(nameof(channel));
		channel.Closed += OnClosed;
		channel.DataReceived += OnDataReceived;
	}

	public bool BlockingMode { get; set; } = true;

	void OnDataReceived(object sender, byte[] data, int offset, int count, int streamIndex)
	{
		if (count <= 0)
			return;
		byte[] chunk = new byte[count];
		Array.Copy(data, offset, chunk, 0, count);
		lock (_Received)
		{
			_Received.Enqueue(chunk);
			Monitor.PulseAll(_Received);
		}
	}

	void OnClosed(object state)
	{
		lock (_Received)
		{
			_Ended = true;
			Monitor.PulseAll(_Received);
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		lock (_Received)
		{
			while (_Received.Count == 0 && !_Ended)
			{
				if (!BlockingMode)
					return 0;
				Monitor.Wait(_Received);
			}

			int total = 0;
			while (total < count && _Received.Count > 0)
			{
				byte[] head = _Received.Peek();
				int n = Math.Min(count - total, head.Length - _HeadOffset);
				Array.Copy(head, _HeadOffset, buffer, offset + total, n);
				total += n;
				_HeadOffset += n;
				if (_HeadOffset == head.Length)
				{
					_Received.Dequeue();
					_HeadOffset = 0;
				}
			}
			return total;
		}
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		_Channel.InputStream.Write(buffer, offset, count);
	}

	public override void Flush()
	{
		_Channel.InputStream.Flush();
	}

	public override bool CanRead => true;
	public override bool CanWrite => true;
	public override bool CanSeek => false;
	public override long Length => throw new NotSupportedException();

	public override long Position
	{
		get => throw new NotSupportedException();
		set => throw new NotSupportedException();
	}

	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

	public override void SetLength(long value) => throw new NotSupportedException();
}
