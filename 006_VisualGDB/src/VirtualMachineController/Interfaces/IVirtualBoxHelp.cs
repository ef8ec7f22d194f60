namespace VirtualMachineController.Interfaces
{
	/// <summary>
	/// The window that runs a virtual machine configuration action (for example one offered by a
	/// set-up prompt); the action uses it as the owner of what it shows.
	/// </summary>
	public interface IVirtualBoxHelp
	{
	}
}
