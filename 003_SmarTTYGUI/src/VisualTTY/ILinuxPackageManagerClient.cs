namespace VisualTTY
{
	/// <summary>
	/// One Linux package manager (such as apt or yum) driven over an SSH session: whether the
	/// machine has it, what it lists, and the command line that installs or removes packages.
	/// </summary>
	public interface ILinuxPackageManagerClient
	{
		/// <summary>
		/// How well this package manager fits the machine: 0 or less when the machine does not have
		/// it, higher values for better fits.
		/// </summary>
		int Probe(ISSHCommandRunner session);

		/// <summary>
		/// Every package the machine has installed or can install; null when the list could not be
		/// read. Descriptions are read only when asked for.
		/// </summary>
		LinuxPackageInfo[] QueryAllPackages(ISSHCommandRunner session, bool includeDescriptions);

		/// <summary>The command line (run as root) that applies the action to the packages.</summary>
		string GetCommandLineForPackageOperation(LinuxPackageInfo[] packages, LinuxPackageInfo.PackageAction action, PackageCommitOptions options);
	}
}
