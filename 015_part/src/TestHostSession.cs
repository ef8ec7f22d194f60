/*
 * Attaches a debug session to a test host process. A reader waits for the host to send a
 * NUL-terminated block of run details, parses it and turns it into launch options for a completion
 * callback. When the attach helper is used, the done word goes to the host over an outgoing pipe,
 * and detaching sends a zero-filled message before closing that pipe. The base registration of
 * default components is routed through the reader and runs only after the run details arrive or
 * reading fails, so the pipe callback, foreground calls and the pending session field must keep
 * that order.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.CSharp.RuntimeBinder;
using VisualGDBExpressions;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using VisualGDB;
using VisualGDBExtensibility;
using System.Windows.Threading;
#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable IDE0017 // Simplify object initialization
#pragma warning disable IDE0051 // Remove unused private members

internal partial class TestHostSession : DebugSessionBase, ITestSession
{
	public TestHostSession(ComEnumeratorBase package, System.Diagnostics.Process process, string doneWord, bool useAttachHelper = false) :
		base(package)
	{
		name = "Test host";
		launchOptions = new SessionInfo(name, process.Id);
		this.waiter = new HostOutputReader(doneWord);

		isAlwaysLocal = useAttachHelper;
		if (useAttachHelper)
		{
			attachHelperPipe = PackageHelpers.CreateOrGetOutgoingPipe(process.Id);
			// The done word is sent with a trailing NUL terminator; a null pipe skips the send.
			attachHelperPipe?.Send(0, Encoding.ASCII.GetBytes(doneWord + "\0"), 0, -1);
		}
	}

	public RunDetails WaitForRunDetails(int timeoutMs)
	{
		// A failure recorded by the reader's error path takes precedence over any wait.
		if (connectionException != null)
			throw connectionException;

		return waiter.ParseRunDetails(timeoutMs);
	}

	public override int Detach()
	{
		try
		{
			// Sends a zero-filled message of the pipe's pending size and ignores send failures, so
			// the pipe is still disposed and the base detach still runs.
			attachHelperPipe?.Send(0, new byte[attachHelperPipe?.PendingMessageSize ?? 0], 0, -1);
		}
		catch { }
		
		attachHelperPipe?.Dispose();
		attachHelperPipe = null;
		return base.Detach();
	}

	protected override string DisplayName => name;

	public override void RegisterDefaultComponents()
	{
		// Defers the base registration until the reader has data or a failure; see Release.
		waiter.Release(this);
	}

	private void KillInternal()
	{
		base.RegisterDefaultComponents();
	}

	public void RunAsync(ICompletionCallback debugCallback)
	{
		// Attach-helper sessions skip the quick 100 ms check and always go through the background
		// wait.
		var runDetails = isAlwaysLocal ? null : WaitForRunDetails(100);
		if (runDetails != null)
		{
			debugCallback(CreateLaunchOptionsFor(runDetails), null);
			return;
		}

		// Waits off the dispatcher for up to the configured setup timeout; a null result becomes
		// an exception in the completer, and a failure reaches the callback as its second
		// argument.
		PackageHelpers.RunBackgroundOpWithInvokedCompleter<RunDetails>(Dispatcher.CurrentDispatcher,
				()=> WaitForRunDetails(PackageHelpers.SettingsManager.GetSettings().Common.Test.TestProcessSetupTimeout),
				x=> debugCallback(CreateLaunchOptionsFor(x) ?? throw new Exception("The test host process did not send the test run details"), null),
				x=> debugCallback(null, x),
				null);
	}

	private DebugEngineContext CreateLaunchOptionsFor(RunDetails details)
	{
		if (details == null)
			throw new Exception("The test host process did not send the test run details");

		var r = new AttachLaunchOptions(details.DebuggerLaunchSpec)
		{
			MainSettingsFile = new ProjectSettingsFileInfo(details.SettingsFile),
			runDetails = details
		};

		return new LaunchedSession(r, GDBDebugTarget.FromLaunchOptions(r));
	}

	private partial class HostOutputReader
	{
		/// <summary>
		/// Written by the reader callback and read by waiting callers, hence volatile.
		/// </summary>
		private volatile Exception readFailure;

		public string CommandLine
		{
			get => commandLine;
			private set => commandLine = value;
		}

		public IReadableStream OutputStream
		{
			get => outputStream;
			private set => outputStream = value;
		}

		public HostOutputReader(string word)
		{
			waitHandle = new System.Threading.ManualResetEvent(false);
			exited = new ProcessHost(word, OnDataReady, false) { suppressStdout = false };
		}

		private void Process_Exited(IReadableStream pipe)
		{
			try
			{
				List<byte> buffer = new List<byte>();
				var readBuffer = new byte[1024];
				string actualData;

				// Reads 1024-byte chunks until the stream ends or a NUL arrives; if "ab\0cd" is
				// received, the buffer is cut to "ab" and the rest of that chunk is dropped.
				while (true)
				{
					var bytesRead = pipe.ReadData(readBuffer, readBuffer.Length);
					if (bytesRead == 0)
						break;

					buffer.AddRange(readBuffer.Take(bytesRead));
					var pos = buffer.IndexOf(0);
					if (pos == -1)
						continue;

					buffer.RemoveRange(pos, buffer.Count - pos);
					break;
				}

				actualData = Encoding.UTF8.GetString(buffer.ToArray(), 0, buffer.Count);

				OutputStream = pipe;
				this.word = actualData;
			}
			catch (Exception e)
			{
				// The finally block still sets the wait handle, and any pending session gets the
				// exception and is released on the foreground thread.
				readFailure = e;
				PackageHelpers.ExecuteInForeground(() =>
				{
					try
					{
						if (pendingSession != null)
						{
							pendingSession.connectionException = e;
							Release(pendingSession);
						}
					}
					catch { }
				}, false);
				return;
			}
			finally
			{
				waitHandle.Set();
			}

			// Reached only after a successful read; it completes a release that was requested
			// before the data arrived.
			PackageHelpers.ExecuteInForeground(ReleasePending, false);
		}

		public void Release(TestHostSession process)
		{
			// With no data, no failure and no failed pending session, the release is parked until
			// Process_Exited calls ReleasePending.
			if (word == null && readFailure == null && pendingSession?.connectionException == null)
			{
				pendingSession = process;
				return;
			}

			try
			{
				exited.Dispose();
			} catch { }

			pendingSession = null;
			process.KillInternal();
		}

		public RunDetails ParseRunDetails(int timeoutMs)
		{
			// Waits only while nothing has been read; once signalled, the handle stays set.
			if (word == null && timeoutMs > 0)
				waitHandle.WaitOne(timeoutMs);

			if (word == null && readFailure != null)
				throw readFailure;

			if (word == null)
				return null;

			// Example: "a\r\nb\r\nc" yields "a" plus the trimmed rest ["b","c"].
			var lines = word.Split('\n');
			return new RunDetails(OutputStream, lines[0].Trim(), lines.Skip(1).Select(x => x.Trim()).ToArray());
		}

		private void OnDataReady(IReadableStream pipe)
		{
			Process_Exited(pipe);
		}

		private void ReleasePending()
		{
			try
			{
				if (pendingSession != null)
					Release(pendingSession);
			}
			catch { }
		}
	}
}
