/*
 * IntelliSense modes with display labels; Disabled is labelled Module Only, not off.
 */
namespace VisualGDB.LinuxKernel.Subsystems
{
	public enum KernelIntelliSenseMode
	{
		[DisplayLabel("Ask on first use")] Ask,
		[DisplayLabel("Module and Kernel")] Enabled,
		[DisplayLabel("Module Only")] Disabled,
	}
}
