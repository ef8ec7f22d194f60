using System;
using ZalmeZa.Commands;

/// <summary>
/// Checks run after the CMake toolchain file is written for an ARM compiler (ARMCC/ARMClang)
/// toolchain, before the file is uploaded to the project's primary host.
/// </summary>
internal static class RemoteUploader
{
	/// <summary>
	/// An ARM compiler toolchain of Windows programs (not a Unix one) names them by Windows paths: a
	/// project that builds on a primary (remote) host other than the Linux subsystem cannot run them and
	/// is stopped here with a plain message instead of a failing CMake run.
	/// </summary>
	public static void CheckToolchainHost(ProjectContext4 config)
	{
		if (config == null || !config.HasValidPrimaryHost)
			return;
		var transport = config.DefaultRemoteHost?.Transport ?? default(TransportType);
		if (transport == TransportType.LinuxSubsystem || config.Toolchain2?.ComputedToolchain?.UnixSystem == true)
			return;
		throw new Exception("The ARM compiler toolchain (" + config.Toolchain2?.ToString() + ") runs on the Windows machine only and cannot build the project on its remote host " + config.DefaultRemoteHost + ".");
	}
}
