/*
 * Declares the kernel32 call that creates the snapshot handle walked by the process and module
 * enumerations.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal partial class ProcessSnapshot
{
    #region NativeMethods
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateToolhelp32Snapshot(ProcessSnapshot.SnapshotFlags flags, uint processId);
    #endregion
}
