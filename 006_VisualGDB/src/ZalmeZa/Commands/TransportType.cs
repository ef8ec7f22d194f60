using ManagedLibSSH2;

namespace ZalmeZa.Commands
{
	public enum TransportType
	{
		None,
		SSH,
		Alias,
		Vagrant,
		BuiltinShortcut,
		LinuxSubsystem,
		CustomTarget,
		ManagedVM,
		/// <summary>An SSH connection reached through a tunnel; it has an SSH console like SSH.</summary>
		SSHTunnel,
	}
}
