partial class KernelProject
{
	/// <summary>What a kernel build installs on the machine once the kernel is built.</summary>
	public enum KernelInstallMode
	{
		/// <summary>The kernel is only built.</summary>
		None,
		/// <summary>"make install": the kernel image is installed.</summary>
		InstallKernel,
		/// <summary>"make modules_install install": the modules, then the kernel image are installed.</summary>
		InstallKernelAndModules,
	}
}
