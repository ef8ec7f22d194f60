/*
 * Embedded project creation kinds with explicit values 0 through 6.
 */
namespace VisualGDB.Wizard.Embedded
{
	public enum EmbeddedProjectType
	{
		NewELF = 0,
		NewStaticLibrary = 1,
		ImportWithCustomBuild = 2,
		ImportIntoNewMakefile = 3,
		FromTemplate = 4,
		Imported3rdParty = 5,
		ImportCMake = 6,
	}
}
