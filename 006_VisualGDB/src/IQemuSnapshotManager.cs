/*
 * Controls one QEMU virtual machine: starts it, sends monitor commands with optional streamed
 * output and waiting, and creates, deletes, restores and selects named snapshots; it also reports
 * config, log and disk image paths and the GDB and SSH ports.
 */
using System;
using VisualGDB.Backend.Qemu;

public interface IQemuSnapshotManager : IDisposableSession, IVirtualMachineFileOpener, IDisposable
{
	string Name { get; }
	string ConfigPath { get; }
	string LogFilePath { get; }
	string Description { get; }
	void Start();
	string[] SendMonitorCommand(string command, Action<string> outputHandler = null, bool waitForCompletion = true);
	QemuSnapshot[] Snapshots { get; }
	string[] DiskImagePaths { get; }
	int GdbPort { get; }
	QemuSnapshot CreateSnapshot(string name, string description);
	void DeleteSnapshot(QemuSnapshot snapshot);
	void RestoreSnapshot(QemuSnapshot snapshot);
	void SetCurrentSnapshot(string name);
	string GetCurrentSnapshotName();
	int GetSshPort(string host);
}
