using System;
using VisualGDB.LinuxKernel.Subsystems;

/// <summary>
/// The kernel of a Raspberry Pi running Raspbian (release sections "com.dravidor.raspbian" with an
/// optional ":architecture"): before a JTAG debugger attaches, the board's JTAG pins are switched to
/// their JTAG function; for building modules, the kernel sources get the running kernel's
/// configuration and are prepared, cross-compiled for the board's architecture (arm or arm64)
/// when a cross-compiler is used.
/// </summary>
internal class RaspbianMagicSectionWithArchitecture : IKernelBuildTask
{
	public readonly string Architecture;

	public RaspbianMagicSectionWithArchitecture(string architecture)
	{
		Architecture = architecture;
	}

	/// <summary>
	/// GPIO22 to GPIO27 carry the JTAG signals (TRST, RTCK, TDO, TCK, TDI, TMS) in their
	/// alternate function 4; raspi-gpio (or pinctrl on newer systems) selects it.
	/// </summary>
	public void Prepare(TargetController controller)
	{
		if (controller.Succeeds("raspi-gpio", "set 22-27 a4"))
			return;
		if (controller.Succeeds("pinctrl", "set 22-27 a4"))
			return;
		throw new Exception("Failed to switch the JTAG pins (GPIO22-GPIO27) of the Raspberry Pi to their JTAG function");
	}

	/// <summary>
	/// Writes the configuration of the kernel running on the board (/proc/config.gz, for which the
	/// configs module is loaded when it is not built in) as .config into the source directory on
	/// the build machine, then prepares the sources there.
	/// </summary>
	public void Compile(IBuildSettingsAccess settings, TargetController buildHost, TargetController targetHost, LinuxKernelCrossCompilationSettings crossCompilation, string directory)
	{
		targetHost.Succeeds("sudo", "-n modprobe configs");
		var config = targetHost.ExecuteLines("zcat", "/proc/config.gz", null, null, -1, true);
		if (config == null || config.Count == 0)
			throw new Exception("Failed to read the configuration of the running kernel from /proc/config.gz");
		if (!buildHost.UploadText(directory.TrimEnd('/') + "/.config", string.Join("\n", config) + "\n"))
			throw new Exception("Failed to write the kernel configuration to " + directory);

		// A cross-compiler without an architecture of its own builds for the board's one.
		var crossCompiler = crossCompilation;
		if (crossCompiler != null && string.IsNullOrEmpty(crossCompiler.Architecture))
			crossCompiler = new LinuxKernelCrossCompilationSettings { Architecture = Architecture, Prefix = crossCompilation.Prefix, EnvironmentSetupFile = crossCompilation.EnvironmentSetupFile };
		LinuxKernelManager.PrepareKernelBuild(buildHost, directory, crossCompiler, null, false);
	}
}
