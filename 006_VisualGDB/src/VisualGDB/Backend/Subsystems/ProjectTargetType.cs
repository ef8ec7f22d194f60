/*
 * Names the kind of output built: executable, static library or shared library.
 */
namespace VisualGDB.Backend.Subsystems
{
	public enum ProjectTargetType
	{
		Executable,
		StaticLibrary,
		SharedLibrary,
	}
}
