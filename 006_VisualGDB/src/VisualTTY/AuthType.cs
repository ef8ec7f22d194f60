namespace VisualTTY
{
	/// <summary>
	/// How an SSH connection signs in: with a password, with a private key kept by the program, or
	/// with an OpenSSH key file.
	/// </summary>
	public enum AuthType
	{
		Password,
		PublicKey,
		OpenSSHKey,
	}
}
