/*
 * Holds a main source directory path and whether it is remote.
 */
namespace VisualGDB.Wizard.Linux
{
	public class LinuxImportedSourceIntermediateSettings
	{
		public string MainSourceDirectory;
		public bool MainSourceDirectoryIsRemote;
	}
}
