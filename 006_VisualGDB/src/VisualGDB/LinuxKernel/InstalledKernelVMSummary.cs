/*
 * Records the running kernel version and distribution of an installed VM; CopyFrom copies both
 * fields from an installable summary, and SummaryFileName is a fixed file name.
 */
using VisualGDB.LinuxKernel.AdvancedProjectSubsystem;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;

namespace VisualGDB.LinuxKernel
{
	public class InstalledKernelVMSummary
	{
		public KernelVersion RunningKernelVersion;
		public LinuxDistributionInfo Distro;

		public const string SummaryFileName = "VMSummary.xml";

		public static InstalledKernelVMSummary CopyFrom(InstallableKernelVMSummary info)
		{
			return new InstalledKernelVMSummary()
			{
				RunningKernelVersion = info.RunningKernelVersion,
				Distro = info.Distro,
			};
		}
	}
}
