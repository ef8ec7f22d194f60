partial class KernelProject
{
	/// <summary>
	/// What a requested kernel build does: install the built kernel, or (None, Prebuilt) build
	/// nothing. A plain build carries no request at all.
	/// </summary>
	public enum KernelInstallMode
	{
		/// <summary>Nothing is built: the kernel on the machine is used as it is.</summary>
		None,
		/// <summary>A prebuilt kernel is used; nothing is built from the sources.</summary>
		Prebuilt,
		/// <summary>"make install": the kernel image is installed.</summary>
		InstallKernel,
		/// <summary>"make modules_install install": the modules, then the kernel image are installed.</summary>
		InstallKernelAndModules,
	}
}
