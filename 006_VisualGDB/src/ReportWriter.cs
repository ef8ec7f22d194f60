using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB.TestEngine.TestReportingProtocolReader;

/// <summary>
/// Collects the packets a test run reports (test started, messages, failures, test ended) in
/// the order they were posted, and passes each on to whoever listens. It is also the report
/// stream the test engine reads: each posted packet is framed (TestPacket.Synthesize) and queued,
/// and Read hands the bytes out in order, waiting for more until the writer is disposed.
/// </summary>
internal class ReportWriter : IBasicStream, IDisposable
{
	readonly List<object> _Packets = new List<object>();
	readonly Queue<byte[]> _Frames = new Queue<byte[]>();
	byte[] _CurrentFrame;
	int _CurrentOffset;
	bool _Closed;

	/// <summary>Raised for every packet, on the thread that posted it.</summary>
	public event Action<object> PacketPosted;

	public void Post(object packet)
	{
		if (packet == null)
			throw new ArgumentNullException(nameof(packet));
		lock (_Packets)
			_Packets.Add(packet);
		if (packet is TestPacket framed)
		{
			byte[] frame = framed.Synthesize();
			lock (_Frames)
			{
				if (!_Closed)
				{
					_Frames.Enqueue(frame);
					Monitor.PulseAll(_Frames);
				}
			}
		}
		PacketPosted?.Invoke(packet);
	}

	/// <summary>
	/// Copies up to count bytes of the queued frames into buffer. Waits while nothing is queued;
	/// returns 0 once the writer is disposed and everything queued was read.
	/// </summary>
	public int Read(byte[] buffer, int offset, int count)
	{
		if (buffer == null)
			throw new ArgumentNullException(nameof(buffer));
		if (count <= 0)
			return 0;
		lock (_Frames)
		{
			while (_CurrentFrame == null || _CurrentOffset >= _CurrentFrame.Length)
			{
				if (_Frames.Count > 0)
				{
					_CurrentFrame = _Frames.Dequeue();
					_CurrentOffset = 0;
				}
				else if (_Closed)
					return 0;
				else
					Monitor.Wait(_Frames);
			}
			int done = Math.Min(count, _CurrentFrame.Length - _CurrentOffset);
			Array.Copy(_CurrentFrame, _CurrentOffset, buffer, offset, done);
			_CurrentOffset += done;
			return done;
		}
	}

	/// <summary>
	/// Ends the stream: readers get what is still queued, then 0. Packets posted later are kept in
	/// Packets but no longer queued.
	/// </summary>
	public void Dispose()
	{
		lock (_Frames)
		{
			_Closed = true;
			Monitor.PulseAll(_Frames);
		}
	}

	public object[] Packets
	{
		get
		{
			lock (_Packets)
				return _Packets.ToArray();
		}
	}

	/// <summary>
	/// Throws unless every test that was reported as starting was also reported as ended, and no
	/// end came without a start.
	/// </summary>
	public void VerifyTestExecutionEnd()
	{
		int open = 0;
		foreach (object packet in Packets)
		{
			if (packet is TestStartingPacket)
				open++;
			else if (packet is TestEndedPacket && --open < 0)
				throw new Exception("A test end was reported without a matching start");
		}
		if (open != 0)
			throw new Exception(open + " test(s) were started but not reported as ended");
	}
}
