using ZalmeZa.Commands;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;
using VisualGDB.LinuxKernel.Subsystems;

/// <summary>
/// What was installed into a new kernel release directory: where its kernel image, modules and
/// sources went, where they came from, and the GDB and cross-compiler that go with them. Saved in
/// the release directory so that an interrupted import can be registered later.
/// </summary>
public class LinuxKernelSummary
{
	public const string FileName = "KernelSummary.xml";

	public string KernelBinary;
	public string KernelModuleDirectory;
	public string KernelSourceDirectory;
	/// <summary>The GDB (or the cache directory holding it) that debugs this kernel.</summary>
	public string CompatibleGDB;
	public LinuxDistributionInfo Distro;
	public RemoteHostSettings SourceMachine;
	public string SourceDirectoryOnSourceMachine;
	public LinuxKernelCrossCompilationSettings CrossCompiler;
}
