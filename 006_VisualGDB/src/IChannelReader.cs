using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A channel that the session's polling loop reads from: Poll reads what has arrived into the
/// buffer and hands it to the channel's listeners, sets socketError on a socket failure, adds
/// the amount of activity seen, and queues events that must run outside the session lock into
/// deferredActions (or raises them at once when it is null).
/// </summary>
public interface IChannelReader
{
	void Poll(ref byte[] buffer, ref bool socketError, ref int activity, List<ThreadStart> deferredActions);
}
