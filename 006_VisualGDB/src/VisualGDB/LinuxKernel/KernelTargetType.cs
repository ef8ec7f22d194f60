/*
 * Kinds of kernel target: prebuilt or manual VM, physical machine, or embedded device.
 */
namespace VisualGDB.LinuxKernel
{
	public enum KernelTargetType
	{
		PrebuiltVM,
		ManualVM,
		PhysicalMachine,
		EmbeddedDevice,
	}
}
