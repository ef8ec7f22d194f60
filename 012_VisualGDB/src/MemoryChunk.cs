/// <summary>
/// Bytes read from the target's memory. When nothing could be read, bytes is null and
/// effectiveAddress is where readable memory begins (at or after the requested address).
/// </summary>
public struct MemoryChunk
{
	public byte[] bytes;
	public ulong effectiveAddress;

	public MemoryChunk(byte[] bytes, ulong effectiveAddress)
	{
		this.bytes = bytes;
		this.effectiveAddress = effectiveAddress;
	}
}
