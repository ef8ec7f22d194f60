/*
 * Groups an importer's ID with a project's relative path, its dependencies, a snapshot of its root
 * directory and its imported configurations.
 */
namespace VisualGDB.Backend.Subsystems.Project
{
	public class ImportedProjectProfile
	{
		public string ImporterID;
		public string RelativeProjectPath;
		public ProjectDependency[] AllDependencies;
		public BSPEngine.VirtualDirectorySnapshot RootDirectory;
		public BSPEngine.ImportedExternalProject.ImportedConfiguration[] Configurations;
	}
}
