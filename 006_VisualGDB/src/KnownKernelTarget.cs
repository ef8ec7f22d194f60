using ZalmeZa.Commands;
using VisualGDB.LinuxKernel;

/// <summary>
/// The kernel a wizard targets, as picked on its target-type page: what kind of machine runs it
/// and, once known, the machine and the running kernel version.
/// </summary>
public class KnownKernelTarget
{
	public KernelTargetType Type;
	public RemoteHostSettings Host;
	public KernelVersion Version;
	/// <summary>A separate machine that builds the kernel and its modules; null when the target builds them.</summary>
	public RemoteHostSettings ExtraBuildMachine;
	/// <summary>The gdb that debugs the kernel; null for the toolchain's own.</summary>
	public string CustomGDBPath;

	/// <summary>A machine the user will configure on the next page; nothing is known about it yet.</summary>
	public bool IsConfigured => RemoteHostSettings.IsValid(Host);

	public override string ToString() => IsConfigured ? $"{Type} ({Host.HostName})" : Type.ToString();
}
