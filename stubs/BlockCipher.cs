// Stand-in for the block cipher of the vendor's licence client that derives part of a
// registration key's mask from the client's key and a digest; the cipher is not in this tree.
// It derives nothing (the block is all zeros), so no key's mask comes out right and every
// registration key is refused.

public class BlockCipher
{
	readonly byte[] key, digest;

	public BlockCipher(byte[] key, byte[] digest)
	{
		this.key = key ?? new byte[0];
		this.digest = digest ?? new byte[0];
	}

	/// <summary>The derived 16-byte block; zeros here.</summary>
	public byte[] c() => new byte[16];
}
