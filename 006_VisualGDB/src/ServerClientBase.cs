using System;
using ZalmeZa.Commands;

/// <summary>
/// Line-based connection to a CMake server process, as CMakeServerClient uses it: requests are
/// written whole, replies read line by line, and output the server prints on the side (stderr)
/// arrives through OnOutput.
/// </summary>
internal abstract class ServerClientBase : IDisposable
{
	/// <summary>Side output of the server; the flag is true for error output.</summary>
	public event CommandCallback OnOutput;

	/// <summary>Raised when the connection fails while a reply is awaited.</summary>
	public event Action<Exception> OnSynchronousReadException;

	protected void ReportOutput(string line, bool isError)
	{
		OnOutput?.Invoke(line, isError, null);
	}

	protected void ReportReadException(Exception ex)
	{
		OnSynchronousReadException?.Invoke(ex);
	}

	/// <summary>The next line of the server's replies; null once the connection is closed.</summary>
	public abstract string ReadLine();

	/// <summary>Writes the text as it is; the caller supplies line breaks and message markers.</summary>
	public abstract void SynchronousWriteLine(string text);

	/// <summary>Starts the server and connects, so that replies can be read.</summary>
	public abstract void WaitForInputDataInBackground();

	/// <summary>Stops the server; a pending ReadLine then returns.</summary>
	public abstract void AbortWaitForInputData();

	public virtual void Close()
	{
		AbortWaitForInputData();
		Dispose();
	}

	public abstract void Dispose();
}
