using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;

namespace VisualGDB.LinuxKernel
{
	/// <summary>
	/// What a kernel VM image offered for installation runs: its kernel version and distribution.
	/// Once installed, the same facts are kept as an InstalledKernelVMSummary.
	/// </summary>
	public class InstallableKernelVMSummary
	{
		public KernelVersion RunningKernelVersion;
		public LinuxDistributionInfo Distro;
	}
}
