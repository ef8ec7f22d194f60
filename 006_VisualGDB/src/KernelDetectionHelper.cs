using System.Collections.Generic;
using VisualGDB.LinuxKernel;

/// <summary>
/// Questions asked while a kernel release is registered from what was detected on a machine.
/// </summary>
internal static class KernelDetectionHelper
{
	/// <summary>
	/// Lists what could not be detected for the kernel and asks whether to register the release
	/// anyway; false when the user declines.
	/// </summary>
	public static bool ConfirmIncompleteProperties(DetectableKernelProperties properties)
	{
		var missing = new List<string>();
		if (string.IsNullOrEmpty(properties.Version.Version) || string.IsNullOrEmpty(properties.Version.Release))
			missing.Add("the kernel version");
		if (properties.ELFPlatformID == 0)
			missing.Add("the CPU architecture of the kernel image");
		if (properties.RemoteSourceDirectory == null)
			missing.Add("the kernel source directory");
		if (missing.Count == 0)
			return true;

		return MessageDialogs.AskYesNo("The following could not be detected for this kernel: " + string.Join(", ", missing) +
			". Debugging and building modules for it may not work. Register the kernel release anyway?");
	}
}
