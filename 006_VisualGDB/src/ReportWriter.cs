using System;
using System.Collections.Generic;
using VisualGDB.TestEngine.TestReportingProtocolReader;

/// <summary>
/// Collects the packets a test run reports (test started, messages, failures, test ended) in
/// the order they were posted, and passes each on to whoever listens.
/// </summary>
internal class ReportWriter
{
	readonly List<object> _Packets = new List<object>();

	/// <summary>Raised for every packet, on the thread that posted it.</summary>
	public event Action<object> PacketPosted;

	public void Post(object packet)
	{
		if (packet == null)
			throw new ArgumentNullException(nameof(packet));
		lock (_Packets)
			_Packets.Add(packet);
		PacketPosted?.Invoke(packet);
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
