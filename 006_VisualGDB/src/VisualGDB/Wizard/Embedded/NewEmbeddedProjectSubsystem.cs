/*
 * Build subsystem for a new embedded project, with explicit values 0 to 2.
 */
namespace VisualGDB.Wizard.Embedded
{
	public enum NewEmbeddedProjectSubsystem
	{
		MSBuild = 0,
		Make = 1, 
		CMake = 2,
	}
}
