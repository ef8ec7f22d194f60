/*
 * Starts a host command through a connection manager, reads what the host sends on its first
 * connection up to a zero byte or the end of the stream, and turns that text into setup data.
 * RegisterHandlers holds back the base registration until output or an error exists. If neither
 * has arrived yet, the program is parked in the session and released when the read completes or
 * fails. Release then disposes the connection manager, copies any error onto the program so that
 * GetResult rethrows it, and runs the base registration.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

class TestHostProgram : GdbDebugProgram
{
	readonly HostSession _Worker;

	public TestHostProgram(ComEnumBase manager, Process process, string HostName, VisualGDB.GDBDebugEngine engine)
		: base(manager)
	{
		_ProcessName = "Test host";
		_Engine = engine;
		_Port = new EngineInterop.ModuleDescriptor { HostName = _ProcessName, Port = process.Id };
		_Worker = new HostSession(engine, HostName);
	}

	public ConnectionManagerSetupData GetResult()
	{
		if (_DispatcherError != null)
			throw _DispatcherError;
		return _Worker.BuildResult();
	}

	protected override string DisplayName2
	{
		get {
			return _ProcessName;
		}
	}


	public override void RegisterHandlers()
	{
		_Worker.Release(this);
	}

	private void InvokeBase()
	{
		base.RegisterHandlers();
	}

	private class HostSession
	{
		readonly VisualGDB.GDBDebugEngine Engine;
		readonly StartableConnectionManager _Worker;
		TestHostProgram _PendingOwner;
		string _LastOutput;
		Exception _Error;

		public string Output { get; private set; }
		public ProcessConnection Source { get; private set; }

		public HostSession(VisualGDB.GDBDebugEngine engine, string command)
		{
			Engine = engine;
			_Worker = new StartableConnectionManager(command, new StartableConnectionManager.ConnectionHandler(OnConnection), false) { UseShellExecute = false };
		}

		private void ReadOutput(ProcessConnection connection)
		{
			try
			{
				List<byte> accumulatedData = new List<byte>();
				byte[] buf = new byte[1024];
				for (; ; )
				{
					// Reads in 1024-byte chunks until the stream returns zero bytes or a zero byte
					// appears. For example, chunks "ab" and "c\0d" accumulate to "abc\0d"; the
					// terminator is at index 3, so "abc" is kept.
					uint bytesRead = connection.Read(buf, buf.Length);
					if (bytesRead == 0)
						break;
					accumulatedData.AddRange(buf.Take((int)bytesRead));
					int EOL = accumulatedData.IndexOf(0);
					if (EOL > -1)
					{
						accumulatedData.RemoveRange(EOL, accumulatedData.Count - EOL);
						break;
					}
				}

				string data = Encoding.UTF8.GetString(accumulatedData.ToArray(), 0, accumulatedData.Count);
				Source = connection;
				_LastOutput = data;
			}
			catch (Exception ex)
			{
				// No output is stored on failure, so the error set by ReportFailure is the only
				// thing that lets a parked program be released.
				AppContext.FireOffSafe(() => ReportFailure(ex), false);
				return;
			}
			AppContext.FireOffSafe(OnOutputReceived, false);
		}

		public void Release(TestHostProgram owner)
		{
			if (_LastOutput == null && _Error == null)
			{
				_PendingOwner = owner;
				return;
			}
			try
			{
				_Worker.Dispose();
			}
			catch
			{
			}
			_PendingOwner = null;
			if (_Error != null)
				owner._DispatcherError = _Error;
			owner.InvokeBase();
		}

		public ConnectionManagerSetupData BuildResult()
		{
			if (_LastOutput == null)
				return null;
			// The first line becomes a single trimmed value and the remaining lines a trimmed
			// array. For example, "a \r\nb\r\n" gives "a" and ["b", ""]; an empty output gives ""
			// and an empty array.
			string[] lines = _LastOutput.Split('\n');

			return new ConnectionManagerSetupData(Source, 
				                                   lines[0].Trim(),
				                                   lines.Skip(1).Select(line => line.Trim()).ToArray());
		}

		private void OnConnection(ProcessConnection connection)
		{
			ReadOutput(connection);
		}

		private void OnOutputReceived()
		{
			try
			{
				if (_PendingOwner != null)
					Release(_PendingOwner);
			}
			catch
			{
			}
		}

		private void ReportFailure(Exception ex)
		{
			try
			{
				_Error = ex;
				if (_PendingOwner != null)
				{
					Release(_PendingOwner);
				}
			}
			catch
			{
			}
		}
	}
}
