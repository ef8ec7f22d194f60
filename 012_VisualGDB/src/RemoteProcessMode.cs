/// <summary>
/// How a remote target for running processes is opened; the value is passed to the connection
/// factory as its access flags.
/// </summary>
public enum RemoteProcessMode
{
	/// <summary>A shared pooled session with no special access.</summary>
	Default = AccessFlags8.None,
}
