/*
 * Runs a debug session for a test host process whose launch settings arrive over a pipe. When a
 * client connects, the runner calls Receive, and ReadAllMessages reads until end of stream or a
 * zero byte, then stores the UTF-8 text or the error. Close is deferred until that text or an
 * error exists. A queued worker call then finishes the shutdown. BuildLaunchConfiguration rethrows
 * any stored error, then splits the text into a program line and argument lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VisualGDB;
using VisualGDBExtensibility;

internal class GDBConnectedTestingSession : GDBLiveSession, ISession
{
	string label;
	GDBDebugEngine debugEngine;
	/// <summary>
	/// Set by the connection's worker when the read fails, and rethrown before any configuration is
	/// built.
	/// </summary>
	Exception pendingError;
	HostConnection hostConnection;

	public GDBConnectedTestingSession(ProcessEnumHostBase host, System.Diagnostics.Process p, string sockPath, GDBDebugEngine e)
		: base (host)
	{
		label = "Test host";
		debugEngine = e;
		target = new ProcessInfo(label, p.Id);
		hostConnection = new HostConnection(e, sockPath);
	}

	public LaunchConfiguration BuildLaunchConfiguration()
	{
		if (pendingError != null)
			throw pendingError;
		// Returns null while no host output has arrived yet.
		return hostConnection.BuildConfig();
	}

	protected override string Title
	{
		get
		{
			return label;
		}
	}

	public override void Close()
	{
		// Shutdown may only record this session and return, in which case base.Close runs later
		// through OnThreadClosed.
		hostConnection.Shutdown(this);
	}

	void OnThreadClosed()
	{
		base.Close();
	}

	public DebugSession CreateSession()
	{
		var conn = BuildLaunchConfiguration();
		var opts = new LaunchOptions(conn.prog) { MainSettingsFile = new ProjectSettingsFileInfo(conn.projectPath), args = conn };
		return new GdbSession(opts);
	}

	private class HostConnection
	{
		GDBDebugEngine engine;
		ProcessRunner runner;
		string rawOutput;
		GDBConnectedTestingSession owner;
		string outputText;
		OutputPipe pipeBacking;
		Exception readError;

		public string OutputText
		{
			get
			{
				return outputText;
			}
			private set
			{
				outputText = value;
			}
		}

		public OutputPipe Pipe
		{
			get
			{
				return pipeBacking;
			}
			private set
			{
				pipeBacking = value;
			}
		}

		public HostConnection(GDBDebugEngine e, string path)
		{
			engine = e;
			runner = new ProcessRunner(path, Receive, false) { AutoRemoveFile = false };
		}

		void ReadAllMessages(OutputPipe clientSocket)
		{
			try
			{
				var allBuffer = new List<byte>();
				var readBuffer = new byte[1024];
				for (; ; )
				{
					// A zero-byte read is treated as end of stream.
					uint numRead = clientSocket.ReceiveBytes(readBuffer, readBuffer.Length);
					if (numRead == 0)
						break;
					allBuffer.AddRange(readBuffer.Take((int)numRead));
					// For example, if the accumulated buffer holds a zero at index 5, bytes 5
					// onward are dropped and reading stops.
					var terminator = allBuffer.IndexOf(0);
					if (terminator != -1)
					{
						allBuffer.RemoveRange(terminator, allBuffer.Count - terminator);
						break;
					}
				}

				string s = Encoding.UTF8.GetString(allBuffer.ToArray(), 0, allBuffer.Count);
				Pipe = clientSocket;
				rawOutput = s;
			}
			catch (System.Exception e)
			{
				// The error is kept here and on the owner and rethrown by BuildLaunchConfiguration.
				readError = e;
				WorkerQueue.QueueUserWorkItem(delegate
				{
					try
					{
						if (owner != null)
						{
							owner.pendingError = e;
							Shutdown(owner);
						}
					}
					catch
					{
					}
				}, false);
				return;
			}

			// If Close came first, this completes the deferred shutdown; otherwise a later Close
			// finishes at once because rawOutput is set.
			WorkerQueue.QueueUserWorkItem(delegate
			{
				try
				{
					if (owner != null)
						Shutdown(owner);
				}
				catch
				{
				}
			}, false);
		}

		void Receive(OutputPipe clientSocket)
		{
			ReadAllMessages(clientSocket);
		}

		public void Shutdown(GDBConnectedTestingSession thread)
		{
			if (rawOutput == null && readError == null)
			{
				if (this.owner == null || this.owner.pendingError == null)
				{
					this.owner = thread;
					return;				//Wait until the host output arrives or an error is reported
				}
			}

			try
			{
				// Disposal errors are swallowed so OnThreadClosed still runs.
				runner.Dispose();
			}
			catch
			{
			}

			this.owner = null;
			thread.OnThreadClosed();
		}

		public LaunchConfiguration BuildConfig()
		{
			if (readError != null)
				throw readError;
			if (rawOutput == null)
				return null;
			var els = rawOutput.Split(new[] { '\n' });
			// For example, "app\n a \n b" gives program "app" and arguments "a" and "b".
			return new LaunchConfiguration(Pipe, els[0].Trim(), els.Skip(1).Select(s => s.Trim()).ToArray());
		}
	}
}
