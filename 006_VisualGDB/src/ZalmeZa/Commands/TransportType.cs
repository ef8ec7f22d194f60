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
	}
}
