using BSPEngine;

/// <summary>
/// Holds the remote hosting context of a debug start service. It stands apart from RemoteContext
/// only because a class cannot declare a member of its own name, and the debug session reads the
/// context as remoteContext.RemoteContext.
/// </summary>
internal abstract class DebugStartServiceBase
{
	/// <summary>
	/// The host the debug method's tools run on when it is not this computer; null for local
	/// debugging.
	/// </summary>
	public IRemoteHostingContext RemoteContext { get; protected set; }
}
