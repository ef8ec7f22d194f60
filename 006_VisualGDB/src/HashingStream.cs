/*
 * A stream wrapper that feeds every byte read or written through a HashAlgorithm. ComputeHash
 * finalizes the algorithm and returns the digest, so it belongs after all traffic has passed.
 */
using System.IO;
using System.Security.Cryptography;

public class HashingStream : StreamWrapperBase
{
	readonly HashAlgorithm _Algorithm;

	public HashingStream(HashAlgorithm algorithm, Stream stream, bool ownsStream) : base(stream, ownsStream)
	{
		_Algorithm = algorithm;
	}

	public byte[] ComputeHash()
	{
		_Algorithm.TransformFinalBlock(new byte[0], 0, 0);
		return _Algorithm.Hash;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		int done = base.Read(buffer, offset, count);
		// Only the bytes actually returned are hashed, so a short read never adds stale buffer
		// contents.
		_Algorithm.TransformBlock(buffer, offset, done, null, 0);
		return done;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		_Algorithm.TransformBlock(buffer, offset, count, null, 0);
		base.Write(buffer, offset, count);
	}
}
