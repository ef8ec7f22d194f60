using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace CppEngineHost
{
	/// <summary>
	/// The body of the engine host process (CppEngineHost.exe): it serves the C++ code database to
	/// the add-in over .NET Remoting. CodeDatabase.StartRemotingEngine starts it with the name of an
	/// IPC port; the host registers an IPC channel under that name, publishes a CodeDatabase on it
	/// as CodeDatabase.RemotedObjectName, says it is ready, and runs until the process that started
	/// it exits.
	/// </summary>
	public static class CppEngineHost
	{
		public static void Run(string[] args)
		{
			if (args == null || args.Length < 1 || string.IsNullOrEmpty(args[0]))
				throw new ArgumentException("Usage: CppEngineHost <IPC port name>");
			string portName = args[0];

			// The language service hands remote objects back to the engine (a parse result to
			// query, a search to poll), so the server side takes every serializable type.
			var serverSinks = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
			var properties = new Hashtable
			{
				["name"] = "ipc",
				["portName"] = portName,
			};
			var channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverSinks);
			ChannelServices.RegisterChannel(channel, false);

			var database = new CodeDatabase();
			RemotingServices.Marshal(database, CodeDatabase.RemotedObjectName, typeof(CodeDatabase));
			database.WriteLog(new DatabaseLogEntry(DateTime.Now, "C++ engine host started on " + portName));

			SignalReady(portName);

			int parent = ParentOf(portName);
			if (parent == 0)
			{
				Thread.Sleep(Timeout.Infinite);
				return;
			}
			// Polled, since a process that is not our parent's child cannot be waited on everywhere.
			while (IsRunning(parent))
				Thread.Sleep(1000);
			// The add-in is gone: nothing is left to serve.
			database.Dispose();
			ChannelServices.UnregisterChannel(channel);
		}

		static bool IsRunning(int processId)
		{
			try
			{
				using (var process = Process.GetProcessById(processId))
					return !process.HasExited;
			}
			catch (ArgumentException)
			{
				return false;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}

		/// <summary>
		/// Sets the event the starter waits on (port + ".Ready"). Where named events are not shared
		/// between processes (Mono), the starter notices the published object instead.
		/// </summary>
		static void SignalReady(string portName)
		{
			try
			{
				using (var ready = EventWaitHandle.OpenExisting(portName + ".Ready"))
					ready.Set();
			}
			catch (WaitHandleCannotBeOpenedException)
			{
			}
			catch (NotSupportedException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			Console.Out.WriteLine("ready " + portName);
			Console.Out.Flush();
		}

		/// <summary>
		/// The process that started the host: StartRemotingEngine names the port
		/// "CppEngineHost.&lt;its process id&gt;.&lt;unique id&gt;". 0 when the name holds no process
		/// id (a host started by hand runs until it is stopped).
		/// </summary>
		static int ParentOf(string portName)
		{
			string[] parts = portName.Split('.');
			if (parts.Length < 3 || parts[0] != "CppEngineHost" || !int.TryParse(parts[1], out int id) || id <= 0)
				return 0;
			return id;
		}
	}
}
