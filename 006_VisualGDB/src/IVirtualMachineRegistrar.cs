/*
 * Extends IVirtualMachineEngine with a method that registers a known virtual machine.
 */
using VirtualMachineController.Interfaces;

public interface IVirtualMachineRegistrar : IVirtualMachineEngine
{
	void RegisterMachine(IKnownVirtualMachine vm);
}
