// Part of the stand-in SSH session wrapper (see RemoteFileSystem.cs): what the command lines
// built for a session need to know of the account it signed in as.
public struct RemoteSession
{
	/// <summary>The account the session signed in as; null when it is not signed in.</summary>
	public string UserName;
	/// <summary>Set when file commands must run with root rights although the account is not root.</summary>
	public bool UseSudo;
}
