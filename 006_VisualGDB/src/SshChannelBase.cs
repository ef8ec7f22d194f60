/// <summary>
/// A channel of an SSH session that knows the session it was opened on, so that handlers of the
/// channel (such as X11 forwarding) can reach the session.
/// </summary>
public abstract class SshChannelBase
{
	protected SshChannelBase(RemoteFileSystem connection)
	{
		Connection = connection;
	}

	/// <summary>The session the channel belongs to.</summary>
	public RemoteFileSystem Connection { get; }
}
