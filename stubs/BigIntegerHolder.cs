// Stand-in for the key material that the vendor's licence client holds (the client itself is a
// stand-in, see LicenseClient.cs). The real number is not in this tree; this one holds zero, so no
// registration key can be checked against it and every key is refused.
using System.Numerics;

public class BigIntegerHolder
{
	/// <summary>The client's key number; zero here.</summary>
	public BigInteger a = BigInteger.Zero;
}
