/*
 * Lazily walks the modules recorded in a module snapshot. An invalid handle yields an empty
 * sequence, and a Win32Exception is thrown if even the first module cannot be read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal partial class ProcessSnapshot
{
	#region Modules
	public IEnumerable<ProcessSnapshot.ModuleEntry> Modules
	{
		get
		{
			ProcessSnapshot.ModuleEntry moduleEntry = new ProcessSnapshot.ModuleEntry();
			// The native call requires Size to be set before the first read.
			moduleEntry.Size = Marshal.SizeOf(typeof(ProcessSnapshot.ModuleEntry));
			if (this.snapshotHandle.IsInvalid)
			{
				yield break;
			}
			if (!Module32First(this.snapshotHandle, ref moduleEntry))
			{
				throw new Win32Exception();
			}
			do
			{
				yield return moduleEntry;
			} while (ProcessSnapshot.Module32Next(this.snapshotHandle, ref moduleEntry));
		}
	}
	#endregion
}
