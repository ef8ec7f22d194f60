// Stand-in for the advanced fast-semihosting interface: the requests that an embedded program's
// semihosting library sends on the fast-semihosting main channel (file access in the test
// resource directory, console input) and the replies the program waits for in a blocking call.
// The target-side library defines the layout of those requests and replies and is not part of
// this tree, so requests are refused: HandleRequest throws NotSupportedException (the client
// logs it) and a blocking call fails with a message that the client shows once. Plain console
// output on the other channels does not go through here and works.
using System;
using VisualGDB.Backend.Embedded.Semihosting;

internal class FastSemihostingMainInterface : IDisposable
{
	readonly EvaluationResult _Device;
	readonly SemihostingResourceManagerSettings _Settings;
	/// <summary>The client's console input provider (a DataProducer), kept as a plain delegate so the stand-in builds alone.</summary>
	readonly Delegate _InputProvider;
	int _RefusedRequests;

	public FastSemihostingMainInterface(EvaluationResult device, SemihostingResourceManagerSettings settings, Delegate inputProvider)
	{
		_Device = device;
		_Settings = settings;
		_InputProvider = inputProvider;
	}

	/// <summary>Nothing is queued: every request is refused when it arrives.</summary>
	public bool HasPendingRequests() => false;

	public void HandleRequest(byte[] data, int offset, int length)
	{
		_RefusedRequests++;
		throw new NotSupportedException(string.Format("Advanced semihosting requests ({0} bytes) are not supported by this build; resource directory: {1}", length, _Settings?.ResourceDirectory));
	}

	public void ProcessBlockingCall()
	{
		throw new NotSupportedException("The embedded program waits for an advanced semihosting reply (file or console input access), which this build does not support. " + _RefusedRequests + " request(s) were refused.");
	}

	public void Dispose()
	{
		_RefusedRequests = 0;
	}
}
