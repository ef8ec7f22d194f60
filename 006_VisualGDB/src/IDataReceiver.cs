using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A channel stream that the SSH connection's worker thread hands incoming data to. The receiver
/// takes input (and may replace it), sets eof when the channel closed, counts the signals it got
/// in nsignals, and adds to delayedCalls what must run after the worker releases its lock.
/// </summary>
public interface IDataReceiver
{
	void ReadData(ref byte[] input, ref bool eof, ref int nsignals, List<ThreadStart> delayedCalls);
}
