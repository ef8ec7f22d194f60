namespace VisualGDB.LinuxKernel.Subsystems
{
	/// <summary>
	/// Where the sources of the kernel release a module is built against lie, as the build
	/// subsystems report it to the debug session that maps source paths: Host is the source
	/// directory on the build machine, UserName the local copy of the sources, UseTls tells that
	/// the release is kept packed and Port is then the packed release's path.
	/// </summary>
	public struct ConnectionInfo
	{
		/// <summary>The kernel source directory on the build machine.</summary>
		public string Host;
		/// <summary>The local copy of the kernel sources.</summary>
		public string UserName;
		/// <summary>The path of the packed release; set only when UseTls is.</summary>
		public string Port;
		/// <summary>Set when the release store keeps releases packed.</summary>
		public bool UseTls;

		public override string ToString() => Host + " (" + UserName + ")";
	}
}
