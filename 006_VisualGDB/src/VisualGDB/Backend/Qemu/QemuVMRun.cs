/*
 * Holds the state of one QEMU VM run: process ID, GDB and monitor ports, extra ports each tied to
 * a variable name, and suspended and terminated flags, plus a holder for snapshots.
 */
using MeldeTia.API.Errors;
using System.Net.NetworkInformation;

namespace VisualGDB.Backend.Qemu
{
	public class QemuVMRun
	{
		public int PID;
		public int GDBPort;
		public int MonitorPort;
		public AllocatedPort[] AllocatedPorts;
		public bool IsSuspended;
		public bool IsTerminated;

		public struct AllocatedPort
		{
			public string VariableName;
			public int PortNumber;
		}
	}

	public class QemuSnapshotCollection
	{
		public QemuSnapshot[] Snapshots;
	}
}
