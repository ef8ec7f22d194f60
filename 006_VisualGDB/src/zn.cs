/// <summary>
/// A byte pipe as PipeStream uses it: d reads up to count bytes into the start of the buffer
/// and returns how many it read (0 at the end), b writes count bytes from the start of the
/// buffer and returns how many it wrote, a closes the pipe; Dispose releases it once the
/// stream is done with it.
/// </summary>
public interface zn : System.IDisposable
{
	long d(byte[] buffer, long count);
	long b(byte[] buffer, long count);
	void a();
}
