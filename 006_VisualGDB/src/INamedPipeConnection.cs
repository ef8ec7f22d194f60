using System;

/// <summary>
/// A connected named pipe: Read fills buffer from its start with up to count bytes and returns how
/// many came; Write sends up to count bytes from the start of buffer and returns how many the pipe
/// took.
/// </summary>
public interface INamedPipeConnection : IDisposable
{
	int Read(byte[] buffer, int count);

	int Write(byte[] buffer, int count);

	void Close();
}
