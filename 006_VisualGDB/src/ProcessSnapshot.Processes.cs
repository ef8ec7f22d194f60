/*
 * Lazily walks a process snapshot and, for each entry, tries to open the live process. From it, it
 * learns the process's bitness, whether a debugger is attached, its main window title and its
 * owner's account name. Failures in these lookups are swallowed and leave the defaults of false or
 * null, so each entry is still returned. Entries with process id 0 are skipped.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

internal partial class ProcessSnapshot
{
    #region Processes
    public IEnumerable<ProcessInfo> Processes
    {
        get
        {
            ProcessEntry Process32 = new ProcessEntry();
            Process32.Size = Marshal.SizeOf(typeof(ProcessEntry));
            if (this.snapshotHandle.IsInvalid)
                yield break;
            if (!Process32First(this.snapshotHandle, ref Process32))
                throw new Win32Exception();
            do
            {
                bool is32bit = false;
                bool isDebuggerPresent = false;
                string name = null;
                string username = null;
                try
                {
                    Process process = Process.GetProcessById(Process32.ProcessId);
                    IntPtr processHandle = process.Handle;
                    // If IsWow64Process throws, OS64Bit is cleared for the rest of the snapshot's
                    // life, so later entries skip the call.
                    if (OS64Bit)
                    {
                        try
                        {
                            IsWow64Process(processHandle, out is32bit);
                        }
                        catch
                        {
                            OS64Bit = false;
                        }
                    }
                    if (DebuggerDetection)
                        CheckRemoteDebuggerPresent(processHandle, out isDebuggerPresent);
                    name = process.MainWindowTitle;
                    try
                    {
                        SafeFileHandle ProcessHandle;
                        // The token is opened for query only; WindowsIdentity reads the account
                        // name from it, and both are disposed before the next entry.
                        OpenProcessToken(processHandle, TOKEN_QUERY, out ProcessHandle);
                        using (ProcessHandle)
                        {
                            using (WindowsIdentity WinIdent = new WindowsIdentity(ProcessHandle.DangerousGetHandle()))
                                username = WinIdent.Name;
                        }
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
                // Inside a do-while, continue jumps to the loop condition, so the walk still
                // advances past id 0.
                if (Process32.ProcessId == 0) continue;
                // The bitness flag is true only for a native 64-bit process on a 64-bit OS.
                yield return new ProcessInfo(Process32, (OS64Bit && is64bitOS && !is32bit), isDebuggerPresent, name, username);
            }
            while (Process32Next(this.snapshotHandle, ref Process32));
        }
    }
    #endregion
}
