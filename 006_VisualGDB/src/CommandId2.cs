/// <summary>
/// The commands of the kernel project's tree: those of the kernel target (build, rebuild, reset,
/// cancel, configure, downloads), the build-mode node's (with debugging), the kernel release
/// node's and the folder and file commands (open the makefile of, or run a command in, the
/// directory). BuildMode and KernelRelease name the command groups of their nodes.
/// </summary>
public enum CommandId2
{
	Build,
	Rebuild,
	Reset,
	Cancel,
	Configure,
	DownloadImage,
	DownloadSources,
	StartDebugging,
	BuildMode,
	KernelRelease,
	Properties,
	OpenMakefile,
	RunCommand,
}
