using VirtualMachineController.Interfaces;

/// <summary>
/// A virtual machine opened from its file, whose run state can be watched.
/// </summary>
public interface IVirtualMachineFileOpener
{
	/// <summary>
	/// The machine's state now: stopped, starting, running, paused or failed.
	/// </summary>
	VirtualMachineState State { get; }
}
