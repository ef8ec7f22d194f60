/*
 * Module handling: automatic, all modules or no modules.
 */
namespace VisualGDB.LinuxKernel.Subsystems
{
	public enum ModuleHandlingMode
	{
		Automatic, AllModules, NoModules
	}
}
