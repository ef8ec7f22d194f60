using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger.Interop;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;
using VisualGDB;
using VisualTTY;

internal partial class LocalGdbPort : CustomDebugPort
{
	ZalmeZa.Commands.CommandLineAction commandAction;
	bool requireCtrlBreak;

	public override int EnumProcesses(out IEnumDebugProcesses2 ppEnum)
	{
		List<AttachDebugProgram> L = new List<AttachDebugProgram>();

		// A process whose AttachDebugProgram construction throws is silently left out of the list,
		// so one bad entry does not fail the whole enumeration.
		foreach (var p in (new LocalProcessEnumerator()).EnumerateProcesses())
			try
			{
				L.Add(new AttachDebugProgram(this, p, requireCtrlBreak));
			}
			catch
			{
			}

		ppEnum = new ProcessEnumerator() { processes = L.ToArray() };
		return AD7.S_OK;
	}

	public ZalmeZa.Commands.CommandLineAction CommandAction { get { return commandAction; } }
	public SourceDirMapping SourceMapping { get { return sourceMapping; } }
	private LocalGdbPort(GDBPortSupplier parentSupplier, string portName, CommandLineAction commandAction, SourceDirMapping dirMapping) : base(parentSupplier,portName)
	{
		this.commandAction = commandAction;
		sourceMapping = dirMapping;
	}

	private SourceDirMapping sourceMapping = null;
	public SessionNotifier Session { get { return portSupplier.DesignerInterface; } }

    /// <summary>
    /// Example: "C:\gcc\bin\gdb.exe,nostop" sets auto_attach, keeps "C:\gcc\bin\gdb.exe" as
    /// forced_gdb_path, and returns "C:\gcc" because the trailing \bin directory is stepped over. A
    /// path not ending in .exe is returned unchanged. 7 is the length of ",nostop".
    /// </summary>
    static private string ParseLaunchPath(string s, out string forced_gdb_path, out bool auto_attach)
    {
        forced_gdb_path = null;
        auto_attach = false;

        if (s.EndsWith(",nostop", StringComparison.InvariantCultureIgnoreCase))
        {
            s = s.Substring(0, s.Length - 7);
            auto_attach = true;
        }

        if (!s.ToLower().EndsWith(".exe"))
            return s;

        forced_gdb_path = s;
        string binDir = System.IO.Path.GetDirectoryName(s);
        if (binDir.ToLower().EndsWith("\\bin"))
            binDir = System.IO.Path.GetDirectoryName(binDir);
        return binDir;
    }

    static public LocalGdbPort Create(GDBPortSupplier parentSupplier, string portName)
    {
        string forced_gdb_path = null;
        string path;
        bool autoAttach = false;
        VisualGDB.Wizard.Toolchains.ToolchainDefinition toolchain = null;
        if (portName.StartsWith("cygwin://"))
        {
            path = ParseLaunchPath(portName.Substring(9), out forced_gdb_path, out autoAttach);
            toolchain = CygwinLocator.CreateToolchainAt(path);
        }
        else if (portName.StartsWith("mingw://"))
        {
            path = ParseLaunchPath(portName.Substring(8), out forced_gdb_path, out autoAttach);
            toolchain = MinGWLocator.CreateToolchainAt(path);
        }
        else if (portName.Length > 3 && portName[1] == ':' && portName[2] == '\\')
            path = ParseLaunchPath(portName, out forced_gdb_path, out autoAttach);
        else
            return null;

        CommandLineAction command;
        SourceDirMapping mapping = null;
        bool requireCtrlBreak = false;

        // With a toolchain, gdb, its directory, environment and source mapping come from it;
        // otherwise the parsed path itself is the command.
        if (toolchain != null)
        {
            requireCtrlBreak = toolchain.RequireCtrlBreak;
            command = new CommandLineAction() { Command = toolchain.GDB, Arguments = "--interpreter mi", WorkingDirectory = toolchain.Location, Environment = toolchain.Environment };
            mapping = toolchain.SourceDirMapping;
        }
        else
            command = new CommandLineAction() { Command = path, Arguments = "--interpreter mi" };


        // An explicit .exe in the port name overrides the toolchain's gdb.
        if (forced_gdb_path != null)
            command.Command = forced_gdb_path;

        LocalGdbPort x = new LocalGdbPort(parentSupplier, portName, command, mapping) { requireCtrlBreak = requireCtrlBreak };
        // IsCustom carries the ",nostop" flag parsed from the name.
        x.IsCustom = autoAttach;
        return x;
    }
}

internal partial class ProcessListEnumFactory : CustomDebugPort
{
	int processId;
	CommandLineAction commandAction;
	public readonly bool StopOnLaunch;
	private ProcessListEnumFactory(GDBPortSupplier parentSupplier, string portName, CommandLineAction command, SourceDirMapping mapping, int pid, bool noSudo) : base(parentSupplier, portName) { commandAction = command; sourceMapping = mapping; processId = pid; StopOnLaunch = !noSudo; }
	public CommandLineAction CommandAction { get { return commandAction; } }
	public SourceDirMapping SourceMapping { get { return sourceMapping; } }
	public SessionNotifier Session { get { return portSupplier.DesignerInterface; } }

	static public ProcessListEnumFactory Create(GDBPortSupplier parentSupplier, string portName)
	{
		string command = "gdb";
		RemoteHostSettings rhs;
		int pid;

		bool noSudo = false;
		bool auto_attach = false;

		// The unmodified name, suffixes included, is what the port is created with.
		string orgName = portName;

        // Two passes strip both suffixes in either order: "h,nosudo,nostop" loses ",nostop" on the
        // first pass and ",nosudo" on the second.
        for (int i = 0; i < 2; i++)
        {
            if (portName.EndsWith(",nosudo", StringComparison.InvariantCultureIgnoreCase))
            {
                portName = portName.Substring(0, portName.Length - 7);
                noSudo = true;
            }

            if (portName.EndsWith(",nostop", StringComparison.InvariantCultureIgnoreCase))
            {
                portName = portName.Substring(0, portName.Length - 7);
                auto_attach = true;
            }
        }

		if (portName.StartsWith("ssh://") || portName.StartsWith("lxss://"))
		{
            int pos = portName.IndexOf("://")+3;
			int cmdLineStart = portName.IndexOf('/', pos);
			string connectionSpec;

			if (cmdLineStart == -1)
				connectionSpec = portName.Substring(pos);
			else
			{
				connectionSpec = portName.Substring(pos, cmdLineStart - pos);
				command = portName.Substring(cmdLineStart);
			}

			string user = null;

			pos = connectionSpec.IndexOf('@');
			// Without "user@", the saved connection settings for the host are looked up, and a
			// user is taken only when exactly one match exists; otherwise user stays null.
			if (pos == -1)
			{
				List<SSHConnectionSettings> candidates = parentSupplier.DesignerInterface.GetVisualTTYConnectionProvider().GetSettingsForHost(connectionSpec);
				if (candidates != null && candidates.Count == 1)
					user = candidates[0].UserName;
			}
			else
			{
				user = connectionSpec.Substring(0, pos);
				connectionSpec = connectionSpec.Substring(pos + 1);
			}

			rhs = new RemoteHostSettings() { HostName = connectionSpec, UserName = user, 
				Transport = portName.StartsWith("lxss://") ? TransportType.LinuxSubsystem : TransportType.SSH };
		}
		else
			return null;

		pid = -1;

		// An "@PID" on the command is split off: "/usr/bin/gdb@1234" gives pid 1234 and
		// "/usr/bin/gdb". For "/@1234" the command trims to empty and becomes "gdb". A non-numeric
		// PID leaves pid at -1.
		int atPos = command.IndexOf('@');
		if (atPos != -1)
		{
			if (!int.TryParse(command.Substring(atPos + 1), out pid))
				pid = -1;
			command = command.Substring(0, atPos).TrimEnd('/');
			if (command == "" || command == "/")
				command = "gdb";
		}

		return new ProcessListEnumFactory(parentSupplier, orgName, new CommandLineAction() { Command = command, Arguments = "--interpreter mi", RemoteHost = rhs }, null, pid, noSudo)
		{
			IsCustom = auto_attach,
		};
	}

	public override int EnumProcesses(out IEnumDebugProcesses2 ppEnum)
	{
        RemoteProcessScan hlp = new RemoteProcessScan();
        hlp.owner = this;
        try
        {
            // The connection is opened for this enumeration only and disposed at the end of the
            // using block.
            using (var remote = portSupplier.DesignerInterface.OpenRemoteProcess(CommandAction.RemoteHost, default(RemoteProcessMode), null))
            {
                hlp.architecture = null;

                // "uname -m" with a 2000 timeout gives the architecture attached to every listed
                // process; if it returns nothing, architecture stays null.
                var uname = remote.ExecuteLines("uname", "-m", null, null, 2000, true);
                if (uname != null && uname.Count > 0)
                    hlp.architecture = uname[0];

                hlp.processes = new List<AttachLaunchSession>();

                // A PID from the port name skips scanning and yields one fixed entry.
                if (processId >= 0)
                    hlp.processes.Add(new AttachLaunchSession(this, "(explicitly provided PID)", processId, hlp.architecture, null, null));
                else
                {
                    ProcessEnumerator procEnum = new ProcessEnumerator(remote);
                    ProcessEnumerator.ReportProcess cb = new ProcessEnumerator.ReportProcess(hlp.AddProcess);
                    // When the first scan method returns false, the second one is tried with the
                    // same callback.
                    if (!procEnum.RequestAndReadCommandAwareGDBResults(cb))
                        procEnum.RequestAndReadAllCommandAwareGDBResults(cb);
                }

                // An empty result is reported to the user, but an empty enumerator is still
                // returned with S_OK.
                if (hlp.processes.Count == 0)                    
                    ErrorReporter2.ReportError("Could not find any processes on the remote machine. Add the '@<PID>' suffix to port name to attach to a specific PID.");                    

                ppEnum = new ProcessListEnumerator() { processes = hlp.processes.ToArray() };
                return AD7.S_OK;
            }
        }
        catch (Exception ex)
        {
            ErrorReporter2.ReportException(ex);
            ppEnum = null;
            return AD7.E_FAIL;
        }
	}

	private SourceDirMapping sourceMapping = null;
    /// <summary>
    /// Carries the owner and architecture into the scan callback, so each reported process is
    /// wrapped with them.
    /// </summary>
    private class RemoteProcessScan
    {
        public ProcessListEnumFactory owner;
        public string architecture;
        public List<AttachLaunchSession> processes;
        public void AddProcess(string path, int pid, string symname, string title)
        {
            processes.Add(new AttachLaunchSession(owner, path, pid, architecture, symname, title));
        }
    }
}

abstract partial class GdbPortBase : ComHelperBase, IDebugPort2, IDebugDefaultPort2, IDebugPortRequest2
{
    /// <summary>
    /// Each port gets a fresh GUID at construction, returned by PortId and GetPortId.
    /// </summary>
    public GdbPortBase(GDBPortSupplier parentSupplier, string portName) { this.name = portName; this.portSupplier = parentSupplier; }
    public Guid PortId { get { return id; } }

    public virtual int EnumProcesses(out IEnumDebugProcesses2 ppEnum)
    {
        ppEnum = null;
        return AD7.E_NOTIMPL;
    }

    public int GetPortId(out Guid pguidPort)
    {
        pguidPort = id;
        return AD7.S_OK;
    }

    public int GetPortName(out string pbstrName)
    {
        pbstrName = name;
        return AD7.S_OK;
    }

    public int GetPortNotify(out IDebugPortNotify2 ppPortNotify)
    {
        throw new NotImplementedException();
    }

    public int GetPortRequest(out IDebugPortRequest2 ppRequest)
    {
        // The port acts as its own port request, answering its name through the explicit
        // IDebugPortRequest2 method.
        ppRequest = this;
        return AD7.S_OK;
    }

    public int GetPortSupplier(out IDebugPortSupplier2 ppSupplier)
    {
        ppSupplier = portSupplier;
        return AD7.S_OK;
    }

    public virtual int GetProcess(AD_PROCESS_ID ProcessId, out IDebugProcess2 ppProcess)
    {
        throw new NotImplementedException();
    }

    public int GetServer(out IDebugCoreServer3 ppServer)
    {
        throw new NotImplementedException();
    }

    public int QueryIsLocal()
    {
        throw new NotImplementedException();
    }

    int IDebugPortRequest2.GetPortName(out string pbstrName)
    {
        pbstrName = name;
        return AD7.S_OK;
    }

    Guid id = Guid.NewGuid();
    string name;
    protected GDBPortSupplier portSupplier;
}

namespace VisualGDB
{
    [ComVisible(true)]
    [Guid("4592DE58-0EFF-4C3C-8016-0D3F6DFE9F82")]
    public class GDBPortPicker : ComHelperBase, IDebugPortPicker
    {
        public int DisplayPortPicker(IntPtr hwndParentDialog, out string port)
        {
            VisualGDB.Common_GUI.WPF.PortPickerWindow dlg = new VisualGDB.Common_GUI.WPF.PortPickerWindow();
            // The add-in is initialized before the dialog is shown; a dialog result other than
            // true leaves port null, which is reported as S_FALSE.
            VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(false, null).EnsureAddInIsInitialized(false);
            if (global::ServiceLocator.ShowDialog(dlg) != true)
                port = null;
            else
                port = dlg.Controller.PortID;

            return port == null ? AD7.S_FALSE : AD7.S_OK;
        }

        public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
        {
            return AD7.S_OK;
        }
    }
}
