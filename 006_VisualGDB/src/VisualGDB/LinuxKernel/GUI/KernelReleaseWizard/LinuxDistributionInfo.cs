namespace VisualGDB.LinuxKernel.GUI.KernelReleaseWizard
{
	/// <summary>
	/// The Linux distribution a machine runs, as read from its release files (e.g. Name "CentOS",
	/// Version "8 Stream"). Saved with kernel releases and VM summaries. A value type, so a release
	/// read from an older file can have its Name filled in place.
	/// </summary>
	public struct LinuxDistributionInfo
	{
		public string Name;
		public string Version;

		public LinuxDistributionInfo(string name, string version)
		{
			Name = name;
			Version = version;
		}

		public override string ToString()
		{
			if (string.IsNullOrEmpty(Version))
				return Name ?? "";
			return $"{Name} {Version}";
		}
	}
}
