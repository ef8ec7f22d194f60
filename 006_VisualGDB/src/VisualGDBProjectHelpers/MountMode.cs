namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// How a folder is shared between Windows and the Linux machine. Several names stand for one
	/// arrangement.
	/// </summary>
	public enum MountMode
	{
		Invalid,
		/// <summary>
		/// The files live on Windows; the Linux machine mounts the Windows share.
		/// </summary>
		SharedWindowsDirectory,
		SambaShareCreatedFromLinux = SharedWindowsDirectory,
		/// <summary>
		/// The files live on Linux; Windows reaches them through a Samba share.
		/// </summary>
		SharedUnixDirectory,
		LinuxShareMountedInWindows = SharedUnixDirectory,
		/// <summary>
		/// The user set the sharing up and gives both paths.
		/// </summary>
		UserProvidedMount,
		Manual = UserProvidedMount,
		ManualMapping = UserProvidedMount,
	}
}
