/*
 * Icons for kernel connection modes, one for each connection type.
 */
namespace VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel
{
	public enum KernelConnectionModeIcon
	{
		VM, UART, Ethernet, JTAG, Custom, Trace,
	}
}
