/*
 * Linux project creation kinds with explicit values 0 through 7.
 */
namespace VisualGDB.Wizard.Linux
{
	public enum LinuxProjectType
	{
		NewApp = 0,
		NewStaticLibrary = 1,
		NewDynamicLibrary = 2,
		ImportExistingProject = 3,
		ImportCMakeProject = 4,
		Python = 5,
		FromTemplate = 6,
		NewUnitTest = 7,
	}
}
