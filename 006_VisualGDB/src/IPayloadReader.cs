using System.IO;

/// <summary>
/// A decompressor of one compression format: it reads the plain data out of a compressed stream.
/// </summary>
public interface IPayloadReader
{
	IByteReader ReadPayload(Stream stream);
}
