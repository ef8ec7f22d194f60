/// <summary>
/// What a module hook found when its breakpoint was hit: the kind of module event (Kind), the
/// struct module it concerns (ModuleAddress) and, where it could be read, the module itself.
/// </summary>
internal class ModuleHookResult
{
	public LaunchMode Kind;
	public ulong ModuleAddress;
	public KernelModuleInfo Module;
}
