/*
 * Buffers each received text line in memory and records the exit code when the pipe closes, so a
 * caller can block on WaitForCompletion and then read what arrived.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class BufferedLogger : ControllerBase
{
	public readonly ManualResetEvent CompletedEvent = new ManualResetEvent(false);
	private List<string> messages = new List<string>();
	private int? exitCode;

	public Action<IConnection, ReceiveSource, string> MessageReceived;
	public int? ExitCode
	{
		get
		{
			return this.exitCode;
		}
		private set
		{
			this.exitCode = value;
		}
	}

	public void OnTextReceived(IConnection connection, ReceiveSource source, string message)
	{
		lock (this.messages)
		{
			this.messages.Add(message);
		}
		this.MessageReceived?.Invoke(connection, source, message);
	}

	public string[] Messages
	{
		get
		{
			lock (this.messages)
			{
				// Returns a copy made under the lock, so later messages never change an array
				// already handed out.
				return this.messages.ToArray();
			}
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
}
