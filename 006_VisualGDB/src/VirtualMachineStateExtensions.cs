/// <summary>
/// Treats a machine as active when its state is Running, Starting or Paused, and treats any other
/// state as inactive.
/// </summary>
public static class VirtualMachineStateExtensions {
	public static bool IsActive(this IVirtualMachineFileOpener machine) {
		VirtualMachineController.Interfaces.VirtualMachineState state=machine.State;
		return (state==VirtualMachineController.Interfaces.VirtualMachineState.Running || state==VirtualMachineController.Interfaces.VirtualMachineState.Starting || state==VirtualMachineController.Interfaces.VirtualMachineState.Paused);
	}
}
