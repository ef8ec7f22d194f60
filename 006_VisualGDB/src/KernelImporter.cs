using System;
using System.Windows.Forms;
using VisualGDB.LinuxKernel;
using ZalmeZa.Commands;

/// <summary>
/// Imports the kernel a Linux machine runs into a kernel release store: the kernel's version is
/// read on the machine, its headers and symbols are found (or downloaded) and a release is
/// registered in the store's cache directory, ready for debugging and IntelliSense.
/// </summary>
public static class KernelImporter
{
	/// <summary>
	/// With no machine given, the user picks it. Cancelling the choice throws
	/// OperationCanceledException; a kernel whose release cannot be set up throws.
	/// </summary>
	public static KernelRelease Execute(KernelReleaseStore store, RemoteHostSettings kernelMachine)
	{
		if (kernelMachine == null)
		{
			using (var form = new HostSelectionForm { Text = "Select the machine whose kernel is imported" })
			{
				if (form.ShowModal() != DialogResult.OK || form.HostName == "")
					throw new OperationCanceledException();
				kernelMachine = HostHelpers.AppServices.HostConnectionFactory.FindRemoteHost(form.HostName) ?? throw new Exception("Unknown connection: " + form.HostName);
			}
		}

		// The release goes into the store of the store's own machine (null: this computer).
		using (var manager = new LinuxKernelManager(kernelMachine, store.Target?.RemoteSettings, null, default(ProgressOptions), null, AccessFlags8.Write))
		{
			var release = manager.GetKernelRelease(store.CacheDirectory, out bool _, true) ?? throw new Exception("Could not set up a kernel release for the kernel of " + kernelMachine);
			MessageDialogs.ShowInfo("The kernel of " + kernelMachine + " (" + release.Version + ") has been imported into " + release.Directory);
			return release;
		}
	}
}
