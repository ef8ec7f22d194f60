/*
 * Exceptions raised when the target's kernel cannot be matched to a known release or its symbols
 * are missing; the second records the kernel version and implements
 * IPassThroughLinuxActionException.
 */
using System;
using VisualGDB.LinuxKernel;
using VisualGDB.WPF.LinuxKernel;

public class KernelReleaseNotFoundException : Exception
{
	public KernelReleaseNotFoundException() : base("Cannot find a kernel release matching the current kernel version. Please go to VisualKernel Project Properties to fix it.")
	{}
}

public class KernelSymbolsMissingException : Exception, IPassThroughLinuxActionException
{
	/// <summary>
	/// Keeps the version whose symbols were not found.
	/// </summary>
	public readonly KernelVersion TargetKernel;

	public KernelSymbolsMissingException(KernelVersion version) : 
        base ("The Linux distro on the target does not have symbols for kernel " + version.Release)
    {
		TargetKernel = version;
    }
}
