using System;
using System.IO;
using System.Text;

/// <summary>
/// Log of the kernel module self-test. Status lines go to the status callback; they and every
/// other written line also go to the log file (once one is set) and to the root log.
/// </summary>
class TestLogger : IScopedLog
{
	readonly Action<string> _StatusHandler;
	readonly object _Lock = new object();
	StreamWriter _File;

	public readonly IScopedLog RootLogger;

	public TestLogger(IScopedLog rootLogger, Action<string> statusHandler)
	{
		RootLogger = rootLogger;
		_StatusHandler = statusHandler;
	}

	public void UpdateStatus(string text)
	{
		_StatusHandler?.Invoke(text);
		Write(text);
	}

	/// <summary>
	/// Lines written from now on are also stored in the given file, which is replaced.
	/// </summary>
	public void SetLogFile(string path)
	{
		lock (_Lock)
		{
			_File?.Dispose();
			_File = new StreamWriter(path, false, new UTF8Encoding(false));
		}
	}

	public void Write(string line)
	{
		lock (_Lock)
			_File?.WriteLine(line);
		RootLogger?.Write(line);
	}

	public void Flush()
	{
		lock (_Lock)
			_File?.Flush();
		RootLogger?.Flush();
	}

	public void Dispose()
	{
		lock (_Lock)
		{
			_File?.Dispose();
			_File = null;
		}
	}
}
