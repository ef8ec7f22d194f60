// Stand-in for the native imports of the SSH library that the session wrapper sits on; that
// library is not in this tree. Sessions here run over SSH.NET, which opens no X11 channels, so a
// callback set here is kept (the native side would hold it) and never called.
using System;
using System.Collections.Generic;

public static class LibSsh2Native
{
	public delegate void SessionCallback(IntPtr session, IntPtr channel, string sourceHost, int sourcePort, IntPtr context);

	static readonly Dictionary<KeyValuePair<IntPtr, int>, SessionCallback> callbacks = new Dictionary<KeyValuePair<IntPtr, int>, SessionCallback>();

	/// <summary>
	/// Sets the callback of the given type (4: X11 channel request) for a session and returns the
	/// one it replaces, or null.
	/// </summary>
	public static SessionCallback libssh2_session_callback_set(IntPtr session, int type, SessionCallback callback)
	{
		lock (callbacks)
		{
			var key = new KeyValuePair<IntPtr, int>(session, type);
			callbacks.TryGetValue(key, out var previous);
			callbacks[key] = callback;
			return previous;
		}
	}
}
