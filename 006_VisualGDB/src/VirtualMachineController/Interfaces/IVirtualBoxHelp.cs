namespace VirtualMachineController.Interfaces
{
	/// <summary>
	/// The window that shows a virtual machine configuration prompt; an action the user picks
	/// runs against it.
	/// </summary>
	public interface IVirtualBoxHelp
	{
	}
}
