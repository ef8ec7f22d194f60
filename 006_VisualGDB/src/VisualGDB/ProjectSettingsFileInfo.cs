using System.IO;

namespace VisualGDB
{
	/// <summary>
	/// Where a project's settings file is, and the project file it belongs to when known.
	/// </summary>
	public struct ProjectSettingsFileInfo
	{
		public string SettingsFile;
		public string ProjectFilePath;

		public ProjectSettingsFileInfo(string settingsFile, string projectFilePath = null)
		{
			SettingsFile = settingsFile;
			ProjectFilePath = projectFilePath;
		}

		public bool SettingsFileExists => !string.IsNullOrEmpty(SettingsFile) && File.Exists(SettingsFile);
	}
}
