/*
 * Three file paths for a referenced project: settings file, test container and target.
 */
namespace VisualGDB.Interfaces
{
	public struct ReferencedProjectInformation
	{
		public string VGDBSettingsFile;
		public string TestContainerFile;
		public string TargetPath;
	}
}
