using System;
using System.IO;
using GalleRio;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;

/// <summary>
/// One build configuration of a makefile project: its "&lt;configuration&gt;.mak" file beside
/// the main makefile. Copying a configuration copies that file under the new name; deleting it
/// removes the file from disk and from the project.
/// </summary>
internal class MakeConfigurationReader : ConfigurationSettings
{
	protected readonly MakeProject Project;
	protected readonly string ConfigurationName;
	readonly MakeBuildSubsystemSettings BuildSettings;

	public MakeConfigurationReader(MakeProject project, MakeBuildSubsystemSettings settings, string configurationName)
	{
		Project = project;
		BuildSettings = settings;
		ConfigurationName = configurationName;
	}

	public ProjectTargetType TargetType => ProjectTargetType.Executable;

	public IBuildSubsystemFactory ProjectContext => Project;

	public bool SupportsCopy => true;

	public bool SupportsRemove => true;

	protected virtual MakeBuildSubsystemSettings CloneMakeSettings()
	{
		return BuildSettings.Clone();
	}

	string GetConfigurationFile(string configurationName) => MakeBuildSubsystem2.CombineMakefilePath(Project.MakefilePath, configurationName);

	/// <summary>
	/// The new name is made into an identifier that names both the .mak file and the make
	/// configuration. The copy's output directory is pointed at the new name. File.Copy throws if
	/// the target file already exists.
	/// </summary>
	public BuildSubsystemSettingsBase CopyConfiguration(string newName, IProjectEditContext project)
	{
		string sourceFile = GetConfigurationFile(ConfigurationName);
		if (!File.Exists(sourceFile))
			throw new Exception(string.Format("Cannot copy configuration: {0} does not exist.", sourceFile));

		string safeName = PathUtils.SanitizeName(newName, PathUtils.NameKind.Identifier);
		string targetFile = GetConfigurationFile(safeName);
		MakeBuildSubsystemSettings settings = CloneMakeSettings();
		settings.MakeConfigurationName = safeName;
		File.Copy(sourceFile, targetFile);

		var makefile = new Makefile(targetFile, null);
		makefile.UpdateVariable(ProjectVariableNames.BinaryDir, safeName, 0, -1);
		makefile.Save();

		try
		{
			// Listing the file in the project is best-effort; the copy stands even if this fails.
			IProjectFolderEditContext folder = project.RootFolder.AddFolder(MakeProject.MakefilesFolderName, null);
			folder.AddFileByFullPath(targetFile, null);
		}
		catch
		{
		}

		return settings;
	}

	public void DeleteConfiguration(IProjectEditContext project)
	{
		string file = GetConfigurationFile(ConfigurationName);
		if (File.Exists(file))
			File.Delete(file);

		IProjectFolderEditContext folder = project.RootFolder.AddFolder(MakeProject.MakefilesFolderName, null);
		folder.RemoveFileByName(PathUtils.GetRelativePath(Path.GetDirectoryName(project.FullProjectPath), file, false));
	}
}
