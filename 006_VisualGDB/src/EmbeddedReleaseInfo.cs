using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using ZalmeZa.Commands;

/// <summary>
/// A kernel build subsystem as the kernel project's debugging and code model see it: it finds the
/// kernel release and the source locations a session debugs against, and makes the make command
/// line of a build.
/// </summary>
internal interface EmbeddedReleaseInfo : IBuildStepHost
{
	/// <summary>
	/// The source locations of the built kernel (build-machine, local and release directories).
	/// </summary>
	ConnectionInfo GetKernelSourceInfo(KernelReleaseStore store);

	/// <summary>
	/// The kernel release that a debug session started with <paramref name="gdbCommand"/>
	/// debugs, or null when none matches.
	/// </summary>
	KernelRelease GetKernelRelease(KernelReleaseStore store, ProjectContext4 context, string gdbCommand);

	CommandLineAction CreateBuildCommand(KernelBuildCommandArguments arguments);

	/// <summary>
	/// The embedded distribution (board vendor release) the kernel comes from, which the debug
	/// connection editors find the board's debug helpers by; null for a kernel of no such release.
	/// </summary>
	string EmbeddedDistroId { get; }
}
