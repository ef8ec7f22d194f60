/*
 * Defines debug ports built on GdbPortBase. CustomDebugPort takes its name at construction, and
 * CreateCustom makes one named "custom". TestHostDebugPort resolves process ids to local processes
 * wrapped in TestHostSession objects.
 */
using System;
using Microsoft.VisualStudio;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB.VSPackage;

class CustomDebugPort : GdbPortBase
{
	public bool IsCustom;

	public CustomDebugPort(VisualGDB.GDBPortSupplier owner, string name)
		: base(owner, name)
	{ }

	public static CustomDebugPort CreateCustom(VisualGDB.GDBPortSupplier owner)
	{
		return new CustomDebugPort(owner, "custom");
	}
}

class TestHostDebugPort : CustomDebugPort
{
	public const string PortName = "DravidorTestHostDebugPort";

	public TestHostDebugPort(VisualGDB.GDBPortSupplier owner)
		: base(owner, PortName)
	{ }

	public override int GetProcess(AD_PROCESS_ID processID, out IDebugProcess2 process)
	{
		// The id is looked up among local processes. A returned process is wrapped in a new
		// session with a fresh GUID string, and the base port is used only when no process object
		// comes back.
		System.Diagnostics.Process winProcess = System.Diagnostics.Process.GetProcessById((int)processID.dwProcessId);

		if (winProcess != null)
		{
			process = new TestHostSession(this, winProcess, Guid.NewGuid().ToString(), true);
			return VSConstants.S_OK;
		}

		return base.GetProcess(processID, out process);
	}
}
