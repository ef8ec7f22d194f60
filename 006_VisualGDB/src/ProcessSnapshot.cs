/*
 * Wraps a Toolhelp32 snapshot handle taken at construction, either of all processes or of one
 * process's modules, which the Processes and Modules iterators then walk. Each constructor also
 * works out whether the OS is 64-bit, which the process walk uses to set each entry's bitness
 * flag. The snapshot is fixed at the moment it is created, and Dispose releases its handle.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Diagnostics;

internal partial class ProcessSnapshot : IDisposable
{
    private SafeHandle snapshotHandle = null;
    /// <summary>
    /// True on a 64-bit OS. It is set directly when running as a 64-bit process, or from
    /// IsWow64Process on the current process when running as a 32-bit one.
    /// </summary>
    private bool is64bitOS;

    [Flags]
    private enum SnapshotFlags : uint
    {
        HeapList = 0x00000001,
        Process = 0x00000002,
        Thread = 0x00000004,
        Module = 0x00000008,
        Module32 = 0x00000010,
        /// <summary>
        /// Combination of the first four flags.
        /// </summary>
        All = 0x0000000F,
        Inherit = 0x80000000,
        NoHeaps = 0x40000000
    }

    /// <summary>
    /// Field order and sizes mirror the native module entry record that Module32First and
    /// Module32Next fill in, so they must not be reordered.
    /// </summary>
    public struct ModuleEntry
    {

        public int Size;

        public uint ModuleId;

        public uint ProcessId;

        public uint GlobalUsage;

        public uint ProcessUsage;

        public IntPtr BaseAddress;

        public uint BaseSize;

        public IntPtr ModuleHandle;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ModuleName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExePath;
    }

    /// <summary>
    /// Mirrors the native process entry record; Size must hold the struct's marshaled size before
    /// Process32First is called.
    /// </summary>
    public struct ProcessEntry
    {
        public int Size;
        public uint Usage;
        public int ProcessId;
        public IntPtr HeapId;
        public uint ModuleId;
        public uint ThreadCount;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Process32First(SafeHandle snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Module32First(SafeHandle snapshot, ref ModuleEntry entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Module32Next(SafeHandle snapshot, ref ModuleEntry entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool IsWow64Process([In] IntPtr processHandle, out bool wow64Process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Process32Next(SafeHandle snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool CheckRemoteDebuggerPresent(IntPtr processHandle,
       [MarshalAs(UnmanagedType.Bool)]
        out bool debuggerPresent);

    [DllImport("Advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, UInt32 desiredAccess, out SafeFileHandle tokenHandle);

    private static uint TOKEN_QUERY = 0x0008;
    /// <summary>
    /// Starts true and is cleared when an IsWow64Process call throws, which turns off bitness
    /// detection.
    /// </summary>
    private bool OS64Bit = true;

    private bool DebuggerDetection = true;
    public ProcessSnapshot()
    {

        if (IntPtr.Size == 8)
        {
            is64bitOS = true;
        }
        else
        {
            try
            {
                IsWow64Process(Process.GetCurrentProcess().Handle, out is64bitOS);
            }
            catch
            {
                OS64Bit = false;
            }
        }
        SnapshotFlags flags = SnapshotFlags.Process;
        // Process id 0 with the process flag captures every process in the system.
        snapshotHandle = CreateToolhelp32Snapshot(flags, 0);
    }

    public ProcessSnapshot(int processId)
    {
        if (IntPtr.Size == 8)
        {
            is64bitOS = true;
        }
        else
        {
            try
            {
                IsWow64Process(Process.GetCurrentProcess().Handle, out is64bitOS);
            }
            catch
            {
                OS64Bit = false;
            }
        }
        // Module32 is added so that a 32-bit process's modules are also included when this code
        // runs as 64-bit.
        SnapshotFlags flags = SnapshotFlags.Module
           | SnapshotFlags.Module32;
        snapshotHandle = CreateToolhelp32Snapshot(flags, (uint)processId);
    }

    /// <summary>
    /// Returns the executable path of the first module the snapshot reports, or null when there is
    /// none or anything throws, such as a failed snapshot or a failed first-module read.
    /// </summary>
    public static string GetMainModuleFileName(int processId)
    {
        try
        {
            using (ProcessSnapshot snapshot = new ProcessSnapshot(processId))
            {
                foreach (ModuleEntry module in snapshot.Modules)
                {
                    return module.ExePath;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        snapshotHandle.Dispose();
    }
}
