// Part of the stand-in SSH session wrapper (see RemoteFileSystem.cs): the native library's channel
// calls, imitated over SSH.NET. A channel handle is a number that stands for a remote command
// whose output a thread of its own collects until it ends; error results use the native codes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Renci.SshNet;

public static class LibSsh2
{
	public const int ErrorEagain = -37;
	public const int ErrorChannelClosed = -26;
	public const int ErrorBadUse = -39;

	internal class Channel
	{
		readonly SshCommand command;
		readonly Queue<byte[]> received = new Queue<byte[]>();
		int headOffset;
		bool ended, closed;
		Stream input;
		readonly IAsyncResult running;

		public Channel(SshCommand command)
		{
			this.command = command;
			running = command.BeginExecute();
			new Thread(Collect) { IsBackground = true }.Start();
		}

		void Collect()
		{
			try
			{
				byte[] buffer = new byte[65536];
				for (int done; (done = command.OutputStream.Read(buffer, 0, buffer.Length)) > 0;)
				{
					byte[] chunk = new byte[done];
					Array.Copy(buffer, chunk, done);
					lock (this)
					{
						received.Enqueue(chunk);
						Monitor.PulseAll(this);
					}
				}
			}
			catch (Exception)
			{
				// A channel closed while reading ends like one whose output has ended.
			}
			lock (this)
			{
				ended = true;
				Monitor.PulseAll(this);
			}
		}

		/// <summary>
		/// Takes up to count bytes that have arrived; 0 once the output has ended and all was
		/// taken. Without blocking it answers ErrorEagain while nothing is there yet.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count, bool block)
		{
			lock (this)
			{
				while (received.Count == 0 && !ended && !closed)
				{
					if (!block)
						return ErrorEagain;
					Monitor.Wait(this);
				}
				if (closed)
					return ErrorChannelClosed;
				int total = 0;
				while (total < count && received.Count > 0)
				{
					byte[] head = received.Peek();
					int n = Math.Min(count - total, head.Length - headOffset);
					Array.Copy(head, headOffset, buffer, offset + total, n);
					total += n;
					headOffset += n;
					if (headOffset == head.Length)
					{
						received.Dequeue();
						headOffset = 0;
					}
				}
				return total;
			}
		}

		public int Write(byte[] buffer, int offset, int count)
		{
			lock (this)
			{
				if (closed)
					return ErrorChannelClosed;
				try
				{
					if (input == null)
						input = command.CreateInputStream();
				}
				catch (InvalidOperationException)
				{
					// The command has already completed.
					return ErrorChannelClosed;
				}
			}
			input.Write(buffer, offset, count);
			input.Flush();
			return count;
		}

		public bool Eof
		{
			get
			{
				lock (this)
					return ended && received.Count == 0;
			}
		}

		public void Close()
		{
			lock (this)
			{
				if (closed)
					return;
				closed = true;
				Monitor.PulseAll(this);
			}
			input?.Dispose();
			// A command that was written to gets the end of its input and a little time to finish
			// with it (a "cat > file" still writes its last data) before it is cancelled.
			if (input != null)
				running.AsyncWaitHandle.WaitOne(5000);
			try
			{
				command.CancelAsync(false, 500);
			}
			catch (InvalidOperationException)
			{
				// The command has already completed.
			}
		}

		public void Free()
		{
			Close();
			command.Dispose();
		}
	}

	static readonly Dictionary<IntPtr, Channel> channels = new Dictionary<IntPtr, Channel>();
	static long lastHandle;

	internal static IntPtr Add(Channel channel)
	{
		IntPtr handle = new IntPtr(Interlocked.Increment(ref lastHandle));
		lock (channels)
			channels[handle] = channel;
		return handle;
	}

	/// <summary>Null for a handle that was freed or never given.</summary>
	internal static Channel Find(IntPtr handle)
	{
		lock (channels)
			return channels.TryGetValue(handle, out Channel channel) ? channel : null;
	}

	internal static Channel Remove(IntPtr handle)
	{
		lock (channels)
		{
			if (channels.TryGetValue(handle, out Channel channel))
				channels.Remove(handle);
			return channel;
		}
	}

	/// <summary>1 once the remote end has sent all of its output and it was read, else 0.</summary>
	public static int ChannelEof(IntPtr channel)
	{
		Channel c = Find(channel);
		if (c == null)
			return ErrorBadUse;
		return c.Eof ? 1 : 0;
	}

	public static int ChannelClose(IntPtr channel)
	{
		Channel c = Find(channel);
		if (c == null)
			return ErrorBadUse;
		c.Close();
		return 0;
	}
}
