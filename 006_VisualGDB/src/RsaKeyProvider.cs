using System.Security.Cryptography;

/// <summary>
/// Opens, or creates on first use, a named RSA key kept in the system's key store.
/// </summary>
public static class RsaKeyProvider
{
	/// <summary>
	/// The same container name always gives the same key. machineStore keeps the key in the
	/// machine's store rather than the user's. Returns null when the container cannot be read.
	/// </summary>
	public static RSACryptoServiceProvider CreateProvider(string containerName, int keySize, bool machineStore)
	{
		var parameters = new CspParameters { KeyContainerName = containerName };
		if (machineStore)
			parameters.Flags |= CspProviderFlags.UseMachineKeyStore;
		try
		{
			return new RSACryptoServiceProvider(keySize, parameters) { PersistKeyInCsp = true };
		}
		catch (CryptographicException)
		{
			return null;
		}
	}
}
