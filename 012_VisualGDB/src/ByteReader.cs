/// <summary>
/// Reads the bytes a test host sends: c fills the buffer with up to count bytes and returns how
/// many were read, 0 at the end of the data.
/// </summary>
public interface ByteReader
{
	int c(byte[] buffer, int count);
}
