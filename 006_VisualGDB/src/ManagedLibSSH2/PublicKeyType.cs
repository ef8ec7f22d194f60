/*
 * Selects a public key type; Auto is value 0 and so the default.
 */
using System.Net.Sockets;

namespace ManagedLibSSH2
{
	public enum PublicKeyType
	{
		Auto,
		RSA,
		DSA
	}
}
