using MeldeTia.Tools;
using ZalmeZa.Commands;

/// <summary>
/// Turns a host into the short text that names it: the value of the RemoteBuildHost MSBuild
/// property and the name of the host's folders (directory caches, toolchain profiles, property
/// sheets), so the text is always a valid file name.
/// </summary>
public static class HostFormatter
{
	public const string LocalHostId = "localhost";

	public struct HostIdentity
	{
		public string Id;

		/// <summary>
		/// A default (empty) identity names no host.
		/// </summary>
		public bool IsValid => !string.IsNullOrEmpty(Id);

		public static HostIdentity LocalWindows => new HostIdentity { Id = LocalHostId };

		public override string ToString() => Id;
	}

	/// <summary>
	/// A null host, or one without transport or name, is the local computer. An SSH host is
	/// "user@host"; any other kind gets its kind as a prefix, e.g. "lxss-Ubuntu" for a Linux
	/// subsystem distribution.
	/// </summary>
	public static HostIdentity GetIdentity(RemoteHostSettings host)
	{
		if (host == null || host.Transport == TransportType.None || string.IsNullOrEmpty(host.HostName))
			return HostIdentity.LocalWindows;

		string text;
		switch (host.Transport)
		{
			case TransportType.SSH:
				text = host.ShortName;
				break;
			case TransportType.LinuxSubsystem:
				text = "lxss-" + host.HostName;
				break;
			case TransportType.ManagedVM:
				text = "vm-" + host.ShortName;
				break;
			case TransportType.BuiltinShortcut:
				text = "shortcut-" + host.HostName;
				break;
			case TransportType.CustomTarget:
				text = "custom-" + host.ShortName;
				break;
			default:
				text = host.Transport.ToString().ToLowerInvariant() + "-" + host.ShortName;
				break;
		}
		return new HostIdentity { Id = PathUtils.MakeSafeName(text, PathUtils.NameKind.FileName) };
	}
}
