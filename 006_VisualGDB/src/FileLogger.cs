/*
 * Appends each received line to a file, UTF-8 encoded with a trailing newline, and records the
 * exit code and signals CompletedEvent when the pipe closes.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

public class FileLogger : ControllerBase, IDisposable
{
	public readonly ManualResetEvent CompletedEvent = new ManualResetEvent(false);
	private readonly FileStream stream;
	private int? exitCode;
	public int LineCount;
	/// <summary>
	/// Holds the latest non-empty message; empty or null messages still count toward LineCount and
	/// write a bare newline.
	/// </summary>
	private string lastMessage;

	public int? ExitCode
	{
		get { return this.exitCode; }
		private set { this.exitCode = value; }
	}

	public FileLogger(string path)
	{
		// FileMode.Create truncates an existing file, and FileShare.Read lets other readers open
		// the log while it is written.
		this.stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
	}

	public void OnTextReceived(IConnection connection, ReceiveSource source, string message)
	{
		this.LineCount++;
		if (!string.IsNullOrEmpty(message))
		{
			this.lastMessage = message;
		}
		byte[] bytes = Encoding.UTF8.GetBytes(message + "\n");
		try
		{
			lock (this.stream)
			{
				this.stream.Write(bytes, 0, bytes.Length);
			}
		}
		catch
		{
		}
	}

	public void OnPipeClosed(IConnection connection, int? code)
	{
		this.ExitCode = code;
		this.CompletedEvent.Set();
	}

	public bool WaitForCompletion(int timeout)
	{
		return this.CompletedEvent.WaitOne(timeout, false);
	}

	public void Dispose()
	{
		try
		{
			this.stream.Dispose();
		}
		catch
		{
		}
	}
}
