/*
 * Copies and deletes the per-configuration flags file of a QMake project and keeps the "QMake
 * Project files" folder in step with it. Copying clones the build settings and copies the flags
 * file under a sanitized name. It then sets the copy's destination-directory variable and adds the
 * copy to the project. Deleting removes the flags file and its ".old" companion, then drops the
 * folder entry. Both paths come from QMakeBuildContext.GetFlagsFilePath, using the project
 * directory and the configuration name passed to the constructor.
 */
using System;
using System.IO;
using GalleRio;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.QMake;
using MeldeTia.Tools;

class QMakeConfigurationSubsystem : ConfigurationSettings
{
    ProjectFileContext Project;
    string ConfigurationName;
    QMakeBuildSubsystemSettings BuildSettings;

    public ProjectTargetType TargetType => ProjectTargetType.Executable;

    public IBuildSubsystemFactory ProjectContext => Project;

    public bool SupportsCopy => true;

    public bool SupportsRemove => true;

    public QMakeConfigurationSubsystem(ProjectFileContext project, QMakeBuildSubsystemSettings settings, string configurationName)
    {
        Project = project;
        ConfigurationName = configurationName;
        BuildSettings = settings;
    }

    /// <summary>
    /// CopyConfiguration sets MakeConfigurationName on the returned object, so an override must
    /// return an instance separate from BuildSettings to leave this configuration's name unchanged.
    /// </summary>
    protected virtual QMakeBuildSubsystemSettings CloneSettings()
    {
        return BuildSettings.Clone();
    }

    public BuildSubsystemSettingsBase CopyConfiguration(string newName, IProjectEditContext project)
    {
        string sourceFile = QMakeBuildContext.GetFlagsFilePath(Project.ProjectDirectory, ConfigurationName);
        if (!File.Exists(sourceFile))
            throw new Exception(string.Format("Cannot copy configuration: {0} does not exist.", sourceFile));

        // The same sanitized name is used for the target file path, the settings' configuration
        // name and the destination directory, so all three agree.
        string safeName = PathUtils.SanitizeName(newName, PathUtils.NameKind.Identifier);
        string targetFile = QMakeBuildContext.GetFlagsFilePath(Project.ProjectDirectory, safeName);
        QMakeBuildSubsystemSettings settings = CloneSettings();
        settings.MakeConfigurationName = safeName;
        // File.Copy without overwrite throws when the target exists, so a name that sanitizes to
        // an existing configuration fails here, before any file is changed.
        File.Copy(sourceFile, targetFile);

        var makefile = new Makefile(targetFile, null);
        // Replaces the destination directory that the copied file inherited from the source
        // configuration with the new configuration name.
        makefile.UpdateVariable(BuildEnvironmentNames.DestDirVariable, safeName, 0, -1);
        makefile.Save();

        // Adding the file to the project is best effort: any failure is ignored, and the copied
        // file and the settings are still returned.
        try
        {
            IProjectFolderEditContext folder = project.RootFolder.AddFolder("QMake Project files", null);
            folder.AddFileByFullPath(targetFile, null);
        }
        catch
        {
        }

        return settings;
    }

    public void DeleteConfiguration(IProjectEditContext project)
    {
        string file = QMakeBuildContext.GetFlagsFilePath(Project.ProjectDirectory, ConfigurationName);
        if (File.Exists(file))
            File.Delete(file);

        string oldFile = file + ".old";
        if (File.Exists(oldFile))
            File.Delete(oldFile);

        // AddFolder is used to get the folder; the file is removed by its path relative to the
        // project file's directory.
        IProjectFolderEditContext folder = project.RootFolder.AddFolder("QMake Project files", null);
        folder.RemoveFileByName(PathUtils.GetRelativePath(Path.GetDirectoryName(project.FullProjectPath), file, false));
    }
}
