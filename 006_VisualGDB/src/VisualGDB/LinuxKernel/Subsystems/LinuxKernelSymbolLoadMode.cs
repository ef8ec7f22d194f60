/*
 * Symbol loading choice: none, selected or all.
 */
namespace VisualGDB.LinuxKernel.Subsystems
{
	public enum LinuxKernelSymbolLoadMode
	{
		LoadNone, LoadSelected, LoadAll
	}
}
