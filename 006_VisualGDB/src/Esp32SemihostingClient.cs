/*
 * Tails ESP32 app-trace output into a terminal session. Start4 creates a temp file and asks the
 * debugger to run a monitor command that writes trace data into it. It then starts a background
 * thread that reads new bytes from the file, decodes them and appends them as output. Dispose sets
 * a flag that stops that thread, which then tries to delete the file. The input methods do
 * nothing.
 */
using BSPEngine;
using System;
using System.IO;
using System.Linq;
using System.Threading;

internal class Esp32SemihostingClient : ConsoleProcess, IDisposable, ITerminalSession
{
	private DebuggerSession _session;
	private BSPEngine.DebugMethod _method;
	private HostHelpers.TempFileHandle _tempFile;
	private bool _terminate;

	public Esp32SemihostingClient(DebuggerSession session, DebugMethod method)
	{
		_session = session;
		_method = method;
	}

	public string OutputText => "ESP32 Semihosting";
	public bool HasInput => true;

	public void Dispose() => _terminate = true;

	public bool SendBreak() => false;
	public void SendText(string text) { }
	public void TerminateProgram() { }

	public static string BuildMonitorCommand(string filePath, DebugMethod method)
	{
		filePath = filePath.Replace('\\', '/');
		string subcmd = method?.ExtraParameters?.FirstOrDefault(c => c.Key == "com.dravidor.apptrace_command")?.Value;
		if (subcmd == null)
			subcmd = "esp32 apptrace";
					
		return "monitor " + subcmd + " start \"file://" + filePath + "\" 1";
	}

	public void Start4()
	{
		// Repeat calls return early, so at most one temp file and worker thread exist.
		if (_tempFile != null)
			return;

		_tempFile = HostHelpers.CreateTempFile();
		var rv = _session.ExecuteCliCommand(BuildMonitorCommand(_tempFile.FilePath, _method), new object[0]);
		// A failed or null result only logs an error, and the worker thread still starts.
		if (rv?.Succeeded != true)
			_session.LogError("Failed to start apptrace client. Please examine the gdb log.");

		new Thread(WorkerThread).Start();
	}

	private void WorkerThread()
	{
		try
		{
			// FileShare.Write lets the debugger keep writing while this stream reads.
			using (FileStream fs = new FileStream(_tempFile.FilePath, FileMode.Open, FileAccess.Read, FileShare.Write))
			{
				Utf8Decoder enc = new Utf8Decoder();
				var bytes = new byte[65536];
				while (!_terminate)
				{
					// Length is read again on each pass, so appended data is picked up; at the end
					// of the file it polls every 50 ms.
					long remaining = fs.Length - fs.Position;
					if (remaining == 0)
						Thread.Sleep(50);
					else
					{
						// Each read is capped at the 64 KB buffer.
						if (remaining > bytes.Length)
							remaining = bytes.Length;
						int count = fs.Read(bytes, 0, (int)remaining);
						var str = enc.Decode(bytes, 0, count);
						AppendOutput(str, false);
					}
				}
			}

			var start = DateTime.Now;
			while (true)
			{
				// The delete is retried in a tight loop until it succeeds or 15 seconds pass.
				try
				{
					File.Delete(_tempFile.FilePath);
					break;
				}
				catch
				{
					if ((DateTime.Now - start).TotalSeconds > 15)
						break;
				}
			}
		}
		catch (Exception ex)
		{
			Logger.Log3.HandleException(ex, "ESP32 semihosting client failed");
		}
	}
}
