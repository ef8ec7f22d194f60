using VisualGDB.Backend;

namespace VisualGDB.LinuxKernel
{
	/// <summary>
	/// The kernel version a package of the package catalog carries (as uname would report it for
	/// the kernel the package installs).
	/// </summary>
	internal static class KernelVersionMapper
	{
		public static KernelVersion ExtractKernelVersion(DownloadablePackageCatalog.KernelPackageSummary package)
		{
			return new KernelVersion { Release = package.KernelRelease, Version = package.KernelVersion };
		}
	}
}
