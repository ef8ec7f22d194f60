/// <summary>
/// A byte pipe as PipeStream uses it: Read reads up to count bytes into the start of the buffer
/// and returns how many it read (0 at the end), Write writes count bytes from the start of the
/// buffer and returns how many it wrote, Close closes the pipe; Dispose releases it once the
/// stream is done with it.
/// </summary>
public interface IBytePipe : System.IDisposable
{
	long Read(byte[] buffer, long count);
	long Write(byte[] buffer, long count);
	void Close();
}
