// Stand-in for the digest that the vendor's licence client feeds into the registration key
// derivation; its algorithm and prefix are not in this tree. It gives an empty digest, so the
// derived key mask matches no real key and every registration key is refused.

public class PrefixedDigest
{
	/// <summary>The digest bytes; empty here.</summary>
	public byte[] Digest { get; } = new byte[0];
}
