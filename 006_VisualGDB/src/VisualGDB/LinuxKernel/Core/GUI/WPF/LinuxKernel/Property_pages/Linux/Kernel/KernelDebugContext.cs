/*
 * Carries the GDB host, the target host and the embedded release ID passed to settings controls.
 */
using ZalmeZa.Commands;

namespace VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel
{
	public struct KernelDebugContext
	{
		public RemoteHostSettings GDBHost, TargetHost;
		public string EmbeddedReleaseID;
	}
}
