/*
 * Signature of a callback that gets one line a running asynchronous process wrote to the given
 * stream.
 */
namespace VisualGDBExtensibility
{
	public delegate void LineReceivedHandler(IAsyncProcess sender, StandardStreamType stream, string line);
}
