/// <summary>
/// The packages besides the emulator itself that the virtual machine provider can install for the
/// user (IProjectOperations.Configure).
/// </summary>
public enum AuxiliaryPackageKind
{
	/// <summary>The Intel hardware accelerator the emulator uses when it is installed.</summary>
	IntelHaxm,
	/// <summary>The QEMU emulator.</summary>
	Qemu,
}
