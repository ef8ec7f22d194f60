using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Commands;

/// <summary>
/// Registry of the managed virtual machines the host can start and connect to. A managed VM is
/// named by host settings with the ManagedVM transport: UserName is the engine (e.g. "QEMU"),
/// HostName the machine. The engines register themselves; the host keeps one shared instance.
/// </summary>
internal class ConsoleLauncher
{
	/// <summary>One virtual machine of an engine.</summary>
	public interface IManagedMachine
	{
		string Name { get; }

		/// <summary>Opens a terminal on the machine's console.</summary>
		void RunTerminal();

		/// <summary>
		/// Starts the machine when needed and returns the SSH settings to reach its guest, with
		/// the session opened while doing so (if any). ReadOnly in flags asks for no UI.
		/// </summary>
		ConnectionFactory.ConnectionEditResult GetConnectionSettings(ItemFlags flags);

		/// <summary>Variables (ports the machine forwards, its name) for the named connection.</summary>
		KeyValuePair<string, string>[] GetStandardMacros(string connectionName);
	}

	/// <summary>A virtualization engine: finds and launches its machines by name.</summary>
	public interface IMachineEngine
	{
		string Name { get; }
		IManagedMachine FindMachine(string name);
		void Launch(string machineName);
	}

	readonly List<IMachineEngine> _Engines = new List<IMachineEngine>();

	public void RegisterEngine(IMachineEngine engine)
	{
		lock (_Engines)
		{
			_Engines.RemoveAll(e => StringComparer.InvariantCultureIgnoreCase.Equals(e.Name, engine.Name));
			_Engines.Add(engine);
		}
	}

	IMachineEngine FindEngine(string name)
	{
		lock (_Engines)
			return _Engines.FirstOrDefault(e => StringComparer.InvariantCultureIgnoreCase.Equals(e.Name, name));
	}

	IMachineEngine[] Engines
	{
		get
		{
			lock (_Engines)
				return _Engines.ToArray();
		}
	}

	/// <summary>The machine that the host settings name, or null when no engine knows it.</summary>
	public IManagedMachine FindMachine(RemoteHostSettings host)
	{
		if (host == null || host.Transport != TransportType.ManagedVM)
			return null;
		return FindEngine(host.UserName)?.FindMachine(host.HostName);
	}

	/// <summary>
	/// Host settings for the machine of any engine called name (the first engine that knows it
	/// wins), or null.
	/// </summary>
	public RemoteHostSettings FindMachine(string name)
	{
		foreach (var engine in Engines)
		{
			var machine = engine.FindMachine(name);
			if (machine != null)
				return new RemoteHostSettings { Transport = TransportType.ManagedVM, UserName = engine.Name, HostName = machine.Name };
		}
		return null;
	}

	/// <summary>The machine's variables, or null when the engine or the machine is unknown.</summary>
	public KeyValuePair<string, string>[] GetStandardMacrosForMachine(string engineName, string machineName, string connectionName)
	{
		return FindEngine(engineName)?.FindMachine(machineName)?.GetStandardMacros(connectionName);
	}

	/// <summary>Starts the named machine of the named engine.</summary>
	public void Launch(string engineName, string machineName)
	{
		var engine = FindEngine(engineName) ?? throw new Exception("Unknown virtual machine engine: " + engineName);
		engine.Launch(machineName);
	}
}
