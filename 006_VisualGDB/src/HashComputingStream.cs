/*
 * Wraps a stream and runs every byte read or written through a hash algorithm; ComputeHash
 * finishes the hash and returns its value.
 */
using System.IO;
using System.Security.Cryptography;

public class HashComputingStream : WrappedStream
{
	public HashComputingStream(HashAlgorithm hashAlgorithm, Stream stream, bool ownsStream) : base(stream, ownsStream)
	{
		m_HashAlgorithm = hashAlgorithm;
	}

	public byte[] ComputeHash()
	{
		// Finishing with an empty final block closes the running hash over all bytes seen so far.
		m_HashAlgorithm.TransformFinalBlock(new byte[0], 0, 0);
		return m_HashAlgorithm.Hash;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		int done = base.Read(buffer, offset, count);
		// Only the bytes actually returned are hashed, e.g. asking for 4096 bytes and getting 100
		// hashes 100.
		m_HashAlgorithm.TransformBlock(buffer, offset, done, null, 0);
		return done;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		// Bytes are hashed before they are passed to the inner stream.
		m_HashAlgorithm.TransformBlock(buffer, offset, count, null, 0);
		base.Write(buffer, offset, count);
	}

	private readonly HashAlgorithm m_HashAlgorithm;
}
