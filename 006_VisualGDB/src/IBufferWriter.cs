/// <summary>
/// Positional byte writer: Write takes a slice of buffer given by offset and count, and Flush is a
/// separate call.
/// </summary>
public interface IBufferWriter
{
    void Write(int position, byte[] buffer, int offset, int count);
    void Flush();
}
